using System;
using System.Reflection;

namespace Microsoft.VisualStudio.TestTools.MockObjects {
    /// <summary>
    /// Represents an implementation of a mocked method. The method and its output arguments are implemented
    /// as a <see cref="Delegate"/> instance.
    /// </summary>
    /// <typeparam name="D">
    ///   Must implement the same signature as the mocked method.
    ///   
    ///   The first argument must be the instance the methods are called on, the second argument
    ///   must be the <see cref="MethodBase"/> instance for the method. The third argument must
    ///   be an array of the method's arguments. 
    /// 
    ///   The actual return type of D must
    ///   be void if the method does not have a return value, the type of the return value if exactly one
    ///   according to C# return value conventions (downcasting is not supported) or <see cref="T:System.Object"/>
    ///   if there are multiple return values.
    /// </typeparam>
    /// <example>
    ///   The following handler implements a method represented by a 
    ///   <see cref="Mock{ICounterLogger}"/> mock instance using a
    ///   helper <see cref="MockDelegateHandler{CounterLoggerDelegate}"/> instance as handler
    ///   
    ///   <code>
    ///   // This delegate supports the ICounter.Increment() method 
    ///   public delegate void CounterLoggerDelegate(ICounter instance, MethodBase method, object[] arguments);
    ///   
    ///   public interface ICounterLogger {
    ///     // An oversimplified logging interface to illustrates expectations
    ///     void Increment(ICounter target);    
    ///   }    
    ///   
    ///   ... Test code ...
    ///   [TestMethod]        
    ///   public void IncrementLogging()
    ///   {
    ///     int loggings = 0;
    ///     CounterLoggerDelegate check = delegate(ICounter instance, MethodBase method, object[] arguments) {
    ///       if(method.Name.Equals("Increment")) {
    ///         Assert.AreSame(instance, arguments[0], "The counter to increment should have been the same as the target.");
    ///       }
    ///       loggings++;
    ///     };
    ///     
    ///     Mock{ICounterLogger} loggerMock = new Mock{ICounterLogger}();
    ///     loggerMock.AddExpectation("Increment", new MockDelegateHandler&lt;CounterLoggerDelegate&gt;(check));
    ///     
    ///     //uses Mock{ICounter} from description of Increment() method on ICounter above.
    ///     Mock{ICounter} counterMock = new Mock{ICounter}();
    ///     counterMock.AddExpectation("Increment");
    ///     
    ///     ICounter counter = counterMock.Instance;
    ///     counter.Increment();
    ///     
    ///     Assert.AreEqual(1, loggings, "There was only going to be one call to Counter.Increment()");
    ///     loggerMock.Verify();
    ///        counterMock.Verify();
    ///   }
    ///   </code>
    /// </example>
    public class MockDelegateHandler<D> : IMockHandler where D : class {
        /// <summary>
        /// Stored as Delegate so DynamicInvoke can be called without knowing D's signature.
        /// </summary>
        private Delegate _implementation;

        /// <summary>
        /// Initializes a new instance of <see cref="MockDelegateHandler"/>
        /// </summary>
        /// <param name="implementation">Implementation used as a method invocation handler.</param>
        /// <exception cref="ArgumentNullException"><paramref name="implementation"/>Precondition failed. Error text is localized and available in Message.</exception>
        public MockDelegateHandler(D implementation) {
            // Checked before the cast, so a non-null value that is not a delegate is not caught
            // here. It only leaves the field null.
            if (implementation == null) {
                throw new ArgumentNullException("implementation");
            }

            // "as" gives null rather than throwing when D is not a delegate type.
            _implementation = implementation as Delegate;
        }

        /// <summary>
        /// Gets the configured invocation handler.
        /// </summary>
        public D Implementation {
            get {
                // Casting back to D gives the caller the typed delegate it supplied.
                return _implementation as D;
            }
        }

        /// <summary>
        /// Invokes a mocked method by dynamically invoking <see cref="Implementation"/> with the instance, the method and its arguments.
        /// </summary>
        /// <param name="obj">Instance for the method being invoked.</param>
        /// <param name="method">Method being invoked.</param>
        /// <param name="arguments">Arguments list</param>
        /// <returns>The return value of the invoked method, null if none.</returns>
        public virtual object InvokeMethod(object obj, MethodInfo method, object[] arguments) {
            return _implementation.DynamicInvoke(obj, method, arguments);
        }
    }

    /// <summary>
    /// Represents an implementation of a method with out parameters or multiple return values, 
    /// using a <see cref="MockDelegate"/>
    /// </summary>
    /// <example>
    /// The following test fixture makes use of a SecurityManager class that has a method returning multiple values, using an <b>out</b> parameter to store the value most seperate to the return value.
    /// A Mock type is generated, and an expectation added to the type's <see cref="M:Mock.AddExpectation(string, object[], IMockHandler)"/> method.
    /// The code sample then calls the <see cref="P:Mock.Instance"/> property, and asserts for the correct behaviors that we expect
    /// before verifying that the Mock expectations were met.<p/>
    /// <b>SecurityManager.cs Code Listing</b>
    /// <code>
    ///  public class SecurityToken
    ///  {
    ///	    public String Role = "Administrator";
    ///     public String UserName;
    /// 
    ///	    public SecurityToken(String userName2)
    ///	    {
    ///		    UserName = userName2;
    ///	    }
    ///  }
    ///
    ///  public interface ISecurityProvider
    ///  {
    ///	    bool GetSecurityToken(String login, String pwd, out SecurityToken securityToken);
    ///  }
    /// 
    ///  public class SecurityManager
    ///  {
    ///	    ISecurityProvider _provider;
    ///
    ///	    public SecurityManager(ISecurityProvider provider)
    ///	    {
    ///		    _provider = provider;
    ///	    }
	/// 
    ///	    public SecurityToken CreateSecurityToken(String userName, String pwd)
    ///	    {
    ///		    SecurityToken token;
	/// 
    ///		    // Use the credentials to create a security token
    ///		    if (!_provider.GetSecurityToken(userName, pwd, out token))
    ///			    throw new Exception("Invalid credentials!");
	/// 
    ///		   return token;
    ///	    }
    ///  }
    /// </code>
    /// <b>SecurityTestCase.cs Code Listing</b>
    /// <code>
	/// using System;
	/// using System.Collections.Generic;
	/// using System.Text;
	/// using System.Reflection;
	/// using Microsoft.VisualStudio.TestTools.UnitTesting;
	/// using Microsoft.VisualStudio.TestTools.MockObjects;
	/// 
	/// namespace MockingTutorial
	/// {
	/// 
	/// 	/// <summary>
	/// 	 /// Security test displays Out values working with a Mock.
	/// 	 /// </summary>
	/// 	[TestClass]
	/// 	public class SecurityTestCase
	/// 	{
	/// 		[TestMethod]
	/// 		public void CreateSecurityTokenReturnsOutValues()
	/// 		{
	/// 			// Arrange
	/// 			// Setup our expected values
	/// 			string expectedRole = "Administrator";
	/// 			string expectedUserName = "sampleuser";
	/// 		
	/// 			// Create a SecurityToken instance with our expected values
	/// 			SecurityToken expectedSecurityToken = new SecurityToken(expectedUserName);
	/// 			expectedSecurityToken.Role = expectedRole;
	/// 		
	/// 			//This declaration demonstrates population of out values on delegates
	/// 			MockDelegate getSecurityTokenStub = delegate(object securityProviderMock, MethodBase methodBase, object[] args)
	/// 			{
	/// 				args[2] = expectedSecurityToken;
	/// 				return true;
	/// 			};
	/// 		
	/// 			// Create a SecurityProvider Mock with the delegate populating our out value
	/// 			Mock securityProviderMock = new Mock(typeof(ISecurityProvider));
	/// 			securityProviderMock.AddExpectation("GetSecurityToken", 
	/// 				new MockDelegateHandler(getSecurityTokenStub));
	/// 		
	/// 			SecurityManager securityManager = new SecurityManager((ISecurityProvider)securityProviderMock.Instance);
	/// 		
	/// 			// Act
	/// 			SecurityToken securityToken = securityManager.CreateSecurityToken("sampleuser", "Tester");
	/// 
	/// 			// Assert
	/// 			Assert.IsTrue(securityToken.Role.Equals(expectedRole), "Unexpected Role.");
	/// 			Assert.IsTrue(securityToken.UserName.Equals(expectedUserName),
	/// 				"Unexpected UserName.");
	/// 
	/// 			securityProviderMock.Verify();
	/// 		}
	/// 	}
	/// }
	/// </code>
	/// </example>
	public class MockDelegateHandler : MockDelegateHandler<MockDelegate> {

        /// <include file='doc.xml' path='doc/members/member[@name="C:Microsoft.VisualStudio.TestTools.MockObjects.MockDelegateHandler"]/*' />
        public MockDelegateHandler(MockDelegate implementation) : base(implementation) {
            // empty
        }

        /// <include file='doc.xml' path='doc/members/member[@name="Invoke:Microsoft.VisualStudio.TestTools.MockObjects.MockDelegateHandler.Invoke(System.Object,System.Reflection.MethodInfo,System.Object[])"]/*' />
        public override object InvokeMethod(object obj, MethodInfo method, object[] arguments) {
            // Unlike the generic base, this calls the MockDelegate directly with obj, method and
            // the live arguments array. Writes to arguments[i], for example args[2] for an out
            // parameter, are therefore visible to the caller as output values.
            return Implementation(obj, method, arguments);
        }
    }
}
