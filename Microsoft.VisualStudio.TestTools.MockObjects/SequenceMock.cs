using System;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.VisualStudio.TestTools.MockObjects
{
    /// <summary>
    /// Represents a mock object for methods and properties that must be called in a specific sequence. 
    /// </summary>
    /// <remarks>
    /// This type inherits the basic functionality of the <see cref="Mock{T}"/> class, 
    /// but adds support for sequenced methods. You do this by adding expectations to the sequence 
    /// with the <see cref="AddExpectation(string)"/> method or one of its overloaded forms. 
    /// When you have added all the expected methods to the sequence mock object, use it like you would any other mock object. 
    /// 
    /// If the actual method invocation matches the expectation it is called
    /// in its actual object. Otherwise a <see cref="SequenceMockException"/> is thrown. This exception will also be  
    /// thrown by a later call to <see cref="Verify"/> if not all expectations were met. 
    /// 
    /// In this way you can check that the all methods are called in the expected order. You 
    /// may still combine expectations of this mock object with assertions based on individual methods
    /// in the mock implementation, of course.
    /// 
    /// Here are some examples on how to use this mock object.
    /// <code>
    /// public class CounterMock : SequenceMock&lt;ICounter&gt; {
    ///   
    ///   public CounterMock() {
    ///     // we do not know the actual return values, so we do not return any values
    ///     // since we do not add expectations explicitly for all the methods on this mock
    ///     // we set the call behavior to allow default implementations to be called.
    ///     // the default implementation will do exactly nothing, since ICounter has no 
    ///     // state or default behavior
    ///     this.CallBehavior = CallBehavior.AllowDefaultValue;
    ///   }
    ///   
    ///   public void ExpectConnect() {
    ///     // we expect the connect to be called first. No return value is returned.
    ///     AddExpectation("Connect");
    ///   }
    ///     
    ///   public void ExpectIncrement() {
    ///     // we can also combine expectations of sequenced methods with other expectations from this mock object:   
    ///     MockHandler&lt;int&gt; sequenceIncrement = delegate(int val) {
    ///       Assert.AreEqual(0, val, "This increment method should be called with 0.");
    ///       return val++;
    ///     };    
    ///         
    ///     // the sequence property points to a generic CounterMock instance, so we need to cast it 
    ///     // to add an expectation with our specific implementation  
    ///     AddExpectationAs("Increment",  delegate(object[] args) {
    ///       return sequenceIncrement((int) args[0]);
    ///     });
    ///   }
    /// }    
    /// 
    /// [TestClass]
    /// public class Tests {
    ///   [TestMethod]
    ///   public void TestCounter() {      
    ///     // Create a counter mock and add expectations for the methods we expect to be called in order
    ///     CounterMock counterMock = new CounterMock();
    ///     counterMock.ExpectConnect();    
    ///     counterMock.ExpectIncrement();
    /// 
    ///     // get reference to configured instance, so we can call methods on it
    ///     ICounter counter = counterMock.Instance; 
    ///     
    ///     // first, connect and increment
    ///     counter.Connect();
    ///     counter.Increment();
    ///     
    ///     counter.Connect(); // connect again - this will throw a SequenceMockException
    ///     counter.Increment(); // not called
    ///     
    ///     // verify all expectations were met
    ///     counterMock.Verify();
    ///   }
    /// }
    /// </code>
    /// </remarks>
    public class SequenceMock<T> : Mock<T> where T : class { // can't constrain to be interface only
    	// summary: 
    	//     Represents a mock object for methods and properties that must be called in a specific sequence. 
    	// 
    	// type parameters:
    	//   T
    	//     The type or interface of the mocked object.
    
        private int _sequenceIndex = -1;
        /// <summary>
        /// Ordered list of expectations; each entry pairs the method and argument constraints to
        /// match with the handler that runs when the call matches. Created on first use through the
        /// Sequence property.
        /// </summary>
        private IList<KeyValuePair<MockMethodEntry, IMockHandler>> _sequence;
        /// <summary>
        /// Holds the first sequence failure raised during invocation, so Verify can rethrow it even
        /// if the test swallowed the original exception. Later failures never replace it.
        /// </summary>
        private SequenceMockException _sequenceException;

        #region Constructors

		/// <summary>
		/// Initializes the mock object.
		/// </summary>
        public SequenceMock() {
            // empty
        }

		/// <summary>
		/// Initializes the mock object including a set of interfaces
		/// as additional interfaces <b>T</b>implements.
		/// </summary>
		/// <param name="additionalInterfaces">Additional interfaces that can be cast to <b>T</b></param>
		public SequenceMock(params Type[] additionalInterfaces) : base(additionalInterfaces) {
            // empty
        }
        #endregion
        #region Public Methods

        #region AddExpectation

		/// <summary>
		/// Adds an expected sequenced method.
		/// </summary>
		/// <param name="methodName">Name of the method in the sequence. The method must exist with a single method signature on the mocked type.</param>
        public void AddExpectation(string methodName) {
            // The "as object" cast picks the returnValue overload; a bare null would be ambiguous
            // among the many reference-typed overloads.
            AddExpectation(methodName, null as object);
        }

		/// <summary>
		/// Adds an expected sequenced method.
		/// </summary>
		/// <param name="methodName">Name of the method in the sequence. The method must exist with a single method signature on the mocked type.</param>
		/// <param name="returnValue">Dummy value that is returned in any call. The return type supports the default return value attributes.</param>
		public void AddExpectation(string methodName, object returnValue) {
			// A null argument list is later turned into an empty array, so the expectation matches
			// only a call with no arguments.
			AddExpectation(methodName, null as object[], returnValue);
        }

		/// <summary>
		/// Adds an expected sequenced method.
		/// </summary>
		/// <param name="methodName">Name of the method in the sequence. The method must exist with a single method signature on the mocked type.</param>
		/// <param name="exception">Exception instance that will be thrown when the expectation is accessed. example: <b>new IndexOutOfRangeException()</b></param>
        public void AddExpectation(string methodName, Exception exception) {
            // The typed null cast steers overload resolution to the exception form rather than the
            // return-value form.
            AddExpectation(methodName, null as object[], exception);
        }

		/// <summary>
		/// Adds an expected sequenced method.
		/// </summary>
		/// <param name="methodName">Name of the method in the sequence. The method must exist with a single method signature on the mocked type.</param>
		/// <param name="implementation">Delegate instance invoked to implement this method. example: <b>delegate(object obj, MethodBase method, object[] arguments){...}</b></param>
		public void AddExpectation(string methodName, MockDelegate implementation) {
			AddExpectation(methodName, null as object[], implementation);
        }

		/// <summary>
		/// Adds an expected sequenced method.
		/// </summary>
		/// <param name="methodName">Name of the method in the sequence. The method must exist with a single method signature on the mocked type.</param>
		/// <param name="implementation">Delegate instance invoked to implement this method. example: <b>delegate(object obj, MethodBase method, object[] args){return null;}</b></param>
        public void AddExpectationAs<D>(string methodName, D implementation) where D:class { // can't constrain to be delegate only 
            // D is only constrained to class, so a non-delegate type compiles here; the handler
            // stores it through an "as Delegate" cast.
            AddExpectationAs<D>(methodName, null as object[], implementation);
        }

		/// <summary>
		/// Adds an expected sequenced method.
		/// </summary>
		/// <param name="methodName">Name of the method in the sequence. The method must exist with a single method signature on the mocked type.</param>
		/// <param name="handler">Implementation of this method.</param>
        public void AddExpectation(string methodName, IMockHandler handler) {
            AddExpectation(methodName, null as object[], handler);
		}

		/// <summary>
		/// Adds an expected sequenced method.
		/// </summary>
		/// <param name="methodName">Name of the method in the sequence. The method must exist with a single method signature on the mocked type.</param>
		/// <param name="arguments">List of argument constraints. This list can contain memebers from <see cref="MockArgument"/>.</param>
        public void AddExpectation(string methodName, object[] arguments) {
            AddExpectation(methodName, arguments, null as object);
        }

		/// <summary>
		/// Adds an expected sequenced method.
		/// </summary>
		/// <param name="methodName">Name of the method in the sequence. The method must exist with a single method signature on the mocked type.</param>
		/// <param name="arguments">List of argument constraints. This list can contain memebers from <see cref="MockArgument"/>.</param>
		/// <param name="returnValue">Dummy value that is returned in any call. The return type supports the default return value attributes.</param>
		public void AddExpectation(string methodName, object[] arguments, object returnValue) {
			AddExpectation(methodName, arguments, null as object[], returnValue);
        }

		/// <summary>
		/// Adds an expected sequenced method.
		/// </summary>
		/// <param name="methodName">Name of the method in the sequence. The method must exist with a single method signature on the mocked type.</param>
		/// <param name="arguments">List of argument constraints. This list can contain memebers from <see cref="MockArgument"/>.</param>
		/// <param name="outputArguments">Output arguments of the method. The list must contain the same number of arguments as the method has out or ref parameters.</param>
        public void AddExpectation(string methodName, object[] arguments, object[] outputArguments) {
			AddExpectation(methodName, arguments, outputArguments, null);
        }

        /// <summary>
        /// Adds an expected sequenced method.
        /// </summary>
        /// <param name="methodName">Name of the method in the sequence. The method must exist with a single method signature on the mocked type.</param>
        /// <param name="arguments">List of argument constraints. This list can contain memebers from <see cref="MockArgument"/>.</param>
        /// <param name="outputArguments">Output arguments of the method. The list must contain the same number of arguments as the method has out or ref parameters.</param>
        /// <param name="returnValue">Dummy value that is returned in any call. The return type supports the default return value attributes.</param>
        public void AddExpectation(string methodName, object[] arguments, object[] outputArguments, object returnValue) {
            // A MethodId built from a name alone carries no type; the core overload fills in T in
            // that case.
            AddExpectation(new MethodId(methodName), arguments, outputArguments, returnValue);
        }

        /// <summary>
        /// Adds an expected sequenced method.
        /// </summary>
        /// <param name="methodName">Name of the method in the sequence. The method must exist with a single method signature on the mocked type.</param>
        /// <param name="arguments">List of argument constraints. This list can contain memebers from <see cref="MockArgument"/>.</param>
        /// <param name="exception">Exception instance that will be thrown when the expectation is accessed. example: <b>new IndexOutOfRangeException()</b></param>
        public void AddExpectation(string methodName, object[] arguments, Exception exception) {
            AddExpectation(new MethodId(methodName), arguments, exception);
        }

        /// <summary>
        /// Adds an expected sequenced method.
        /// </summary>
        /// <param name="methodName">Name of the method in the sequence. The method must exist with a single method signature on the mocked type.</param>
        /// <param name="arguments">List of argument constraints. This list can contain memebers from <see cref="MockArgument"/>.</param>
        /// <param name="implementation">Delegate instance invoked to implement this method. example: <b>delegate(object obj, MethodBase method, object[] arguments){...}</b></param>
        public void AddExpectation(string methodName, object[] arguments, MockDelegate implementation) {
            AddExpectation(new MethodId(methodName), arguments, implementation);
        }

        /// <summary>
        /// Adds an expected sequenced method.
        /// </summary>
        /// <param name="methodName">Name of the method in the sequence. The method must exist with a single method signature on the mocked type.</param>
        /// <param name="arguments">List of argument constraints. This list can contain memebers from <see cref="MockArgument"/>.</param>
        /// <param name="implementation">Delegate instance invoked to implement this method. example: <b>delegate(object obj, MethodBase method, object[] args){return null;}</b></param>
        public void AddExpectationAs<D>(string methodName, object[] arguments, D implementation) where D : class { // can't constrain to be delegate only
            AddExpectationAs<D>(new MethodId(methodName), arguments, implementation);
        }

        /// <summary>
        /// Adds an expected sequenced method.
        /// </summary>
        /// <param name="methodName">Name of the method in the sequence. The method must exist with a single method signature on the mocked type.</param>
        /// <param name="arguments">List of argument constraints. This list can contain memebers from <see cref="MockArgument"/>.</param>
        /// <param name="handler">Implementation of this method.</param>
        public void AddExpectation(string methodName, object[] arguments, IMockHandler handler) {
            AddExpectation(new MethodId(methodName), arguments, handler);
        }

        /// <include file='MethodId.xml' path='doc/members/member[@name="C:System.Reflection.MethodBase"]/*' />
        public void AddExpectation(MethodId methodId) {
            AddExpectation(methodId, null as object);
        }

        /// <include file='MethodId.xml' path='doc/members/member[@name="C:System.Reflection.MethodBase"]/*' />
        public void AddExpectation(MethodId methodId, object returnValue) {
            AddExpectation(methodId, null as object[], returnValue);
        }

        /// <include file='MethodId.xml' path='doc/members/member[@name="C:System.Reflection.MethodBase"]/*' />
        public void AddExpectation(MethodId methodId, Exception exception) {
            AddExpectation(methodId, null as object[], exception);
        }

        /// <include file='MethodId.xml' path='doc/members/member[@name="C:System.Reflection.MethodBase"]/*' />
        public void AddExpectation(MethodId methodId, MockDelegate implementation) {
            AddExpectation(methodId, null as object[], implementation);
        }

        /// <include file='MethodId.xml' path='doc/members/member[@name="C:System.Reflection.MethodBase"]/*' />
        public void AddExpectationAs<D>(MethodId methodId, D implementation)  where D : class { // can't constrain to be delegate 
            AddExpectationAs<D>(methodId, null as object[], implementation);
        }

        /// <include file='MethodId.xml' path='doc/members/member[@name="C:System.Reflection.MethodBase"]/*' />
        public void AddExpectation(MethodId methodId, IMockHandler handler) {
            AddExpectation(methodId, null as object[], handler);
        }

        /// <include file='MethodId.xml' path='doc/members/member[@name="C:System.Reflection.MethodBase"]/*' />
        public void AddExpectation(MethodId methodId, object[] arguments) {
            AddExpectation(methodId, arguments, null as object);
        }

        /// <include file='MethodId.xml' path='doc/members/member[@name="C:System.Reflection.MethodBase"]/*' />
        public void AddExpectation(MethodId methodId, object[] arguments, object returnValue) {
            AddExpectation(methodId, arguments, null as object[], returnValue);
        }

        /// <include file='MethodId.xml' path='doc/members/member[@name="C:System.Reflection.MethodBase"]/*' />
        public void AddExpectation(MethodId methodId, object[] arguments, object[] outputArguments) {
            AddExpectation(methodId, arguments, outputArguments, null as object);
        }

        /// <include file='MethodId.xml' path='doc/members/member[@name="C:System.Reflection.MethodBase"]/*' />
        public virtual void AddExpectation(MethodId methodId, object[] arguments, object[] outputArguments, object returnValue) {
            // This overload and the IMockHandler one below repeat the same validation, so a change
            // to one needs the same change in the other.
            if (methodId == null) {
                throw new ArgumentNullException("methodId");
            }
            
            if (methodId.Type == null) {
                // Defaults the declaring type to T, keeping the name and any generic arguments, so
                // short forms bind to the mocked type.
                methodId = new MethodId(typeof(T), methodId.MethodName, methodId.GenericArguments as Type[]);
            }

            // Only T and the additional interfaces given to the constructor are accepted; any
            // other type fails here, before anything is added to the sequence.
            if (!IsKnownType(methodId.Type)) {
                throw new ArgumentException(String.Format(null, Properties.Resources.Mock_UnknownType, methodId.Type.FullName));
            }

            if (arguments == null) {
                // An empty array stands for "no arguments expected" so later code can compare
                // counts without null checks.
                arguments = new object[0];
            }

            MockMethodEntry entry = GetMethodEntry(methodId, arguments);

            // The handler is built from the resolved method so output arguments and the return
            // value can be checked against the actual signature. Expectations run in the order
            // they are added.
            Sequence.Add(new KeyValuePair<MockMethodEntry, IMockHandler>(entry, new MockStaticHandler(entry.Method, outputArguments, returnValue)));            
        }

        /// <include file='MethodId.xml' path='doc/members/member[@name="C:System.Reflection.MethodBase"]/*' />
        public void AddExpectation(MethodId methodId, object[] arguments, Exception exception) {
            // The exception is wrapped in a handler and thrown only when this expectation is
            // reached in sequence, not at setup.
            AddExpectation(methodId, arguments, new MockExceptionHandler(exception));
        }

        /// <include file='MethodId.xml' path='doc/members/member[@name="C:System.Reflection.MethodBase"]/*' />
        public void AddExpectation(MethodId methodId, object[] arguments, MockDelegate implementation) {
            AddExpectation(methodId, arguments, new MockDelegateHandler(implementation));
        }

        /// <include file='MethodId.xml' path='doc/members/member[@name="C:System.Reflection.MethodBase"]/*' />
        public void AddExpectationAs<D>(MethodId methodId, object[] arguments, D implementation) where D : class { // can't constrain to be MockDelegate instance
            // Wraps any delegate type that takes the instance, the method and the argument array.
            AddExpectation(methodId, arguments, new MockDelegateHandler<D>(implementation));
        }

        /// <include file='MethodId.xml' path='doc/members/member[@name="C:System.Reflection.MethodBase"]/*' />
        public virtual void AddExpectation(MethodId methodId, object[] arguments, IMockHandler handler) {
            if (methodId == null) {
                throw new ArgumentNullException("methodId");
            }

            if (methodId.Type == null) {
                methodId = new MethodId(typeof(T), methodId.MethodName, methodId.GenericArguments as Type[]);
            }

            if (!IsKnownType(methodId.Type)) {
                throw new ArgumentException(String.Format(null, Properties.Resources.Mock_UnknownType, methodId.Type.FullName));
            }

            if (arguments == null) {
                arguments = new object[0];
            }

            if (handler == null) {
                // The handler is checked after methodId and arguments, so a bad type is reported
                // first when both are wrong.
                throw new ArgumentNullException("handler");
            }

            // The same method may appear many times; each entry is a separate step and is consumed
            // once.
            Sequence.Add(new KeyValuePair<MockMethodEntry, IMockHandler>(GetMethodEntry(methodId, arguments), handler));
        }

        #endregion
        
        /// <summary>
        /// Resets the sequence to the first element.
        /// </summary>
        public virtual void Reset() {
            // Clearing the stored exception as well lets one mock be reused for a new run; the
            // expectations themselves stay in place.
            _sequenceException = null;
            // -1 means nothing is fulfilled yet; the next expected entry is always at
            // SequenceIndex + 1.
            _sequenceIndex = -1;
        }
        
        /// <summary>
        /// Verifies that all expectations were met.
        /// </summary>
        public virtual void Verify() {
            if(_sequenceException != null) {
                // A recorded mismatch takes priority over the count check, so the first real
                // failure is what the test reports.
                throw _sequenceException;
            }

            // All expectations are met only when the index points at the last entry. With an empty
            // sequence that is -1 == -1, so Verify passes. Example: 3 entries with 2 fulfilled
            // gives index 1, and the message names entry 3 of 3.
            if (SequenceIndex != Sequence.Count - 1) {
                throw new SequenceMockException(String.Format(null, Properties.Resources.SequenceMock_VerificationFailed,
                           SequenceIndex + 1, Sequence.Count, Sequence[SequenceIndex + 1].Key.Method.ReflectedType.FullName,
                           Sequence[SequenceIndex + 1].Key.Method.Name));              
            }            
        }
        #endregion
        #region Protected Properties

        /// <summary>
        /// Gets the index of the last expectation that is fullfilled
        /// </summary>
        protected int SequenceIndex {
            get {
                return _sequenceIndex;
            }
        }

        /// <summary>
        /// Gets the sequence of expectations
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        [SuppressMessage("Microsoft.MSInternal", "CA908:UseApprovedGenericsForPrecompiledAssemblies")]
        protected IList<KeyValuePair<MockMethodEntry, IMockHandler>> Sequence {
            get {
                // Created lazily so subclasses reading Sequence never see null.
                if (_sequence == null) {
                    _sequence = new List<KeyValuePair<MockMethodEntry, IMockHandler>>();                    
                }

                return _sequence;
            }
        }

        #endregion
        #region Protected Methods
        /// <summary>
        /// Determines whether an invocation is handled by <see cref="InvokeMethod"/>. Returns false when the
        /// matching expectation uses a default handler, in which case the sequence advances if it is the next expectation.
        /// </summary>
        /// <exception cref="ArgumentException">Method contains generic arguments.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="method">method</paramref> is null</exception>
        protected override bool IsMocked(MethodInfo method, object[] arguments) {
            if (method == null) {
                throw new ArgumentNullException("method");
            }

            if (method.ContainsGenericParameters) {
                throw new ArgumentException(Properties.Resources.Mock_MethodContainsGenericParameters, "method");
            }

            if (arguments == null) {
                arguments = new object[0];
            }

            // currentEntry is null once every expectation has been consumed, so no further call
            // can match the sequence.
            MockMethodEntry currentEntry = SequenceIndex + 1 < Sequence.Count ? Sequence[SequenceIndex + 1].Key : null;
            MockMethodEntry matchingEntry = FindMatchingMethodEntry(method, arguments);

            // Reference equality: the call must resolve to exactly the entry stored at the next
            // position, not just an equivalent one.
            if (currentEntry != null && currentEntry == matchingEntry) {
                if (Sequence[SequenceIndex + 1].Value is MockDefaultHandler) {
                    // A default-handler entry is consumed here, because returning false means
                    // InvokeMethod is not called to advance the index.
                    _sequenceIndex++;
                    return false;
                }
            } else if (matchingEntry != null && GetHandler(matchingEntry) is MockDefaultHandler) {
                // Calls with a default handler outside the sequence pass through without moving
                // the index.
                return false;
            }
             
            return true;
        }

        /// <summary>
        /// Invokes a sequenced method.
        /// </summary>
        /// <param name="method">Method being invoked</param>
        /// <param name="arguments">Arguments of the method being invoked</param>
        /// <returns>
        /// Return value from the method invocation. null method return value was not setup by any handler.
        /// To get a <see cref="MockVoidType"/> instance all parameters must be setup to match the method being invoked.
        /// </returns>
        /// <exception cref="ArgumentException">Method contains generic arguments. -or- Exception raised while invoking <paramref name="method">method</paramref>.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="method">method</paramref> is null.</exception>
        protected override object InvokeMethod(MethodInfo method, object[] arguments) {
            if(method == null) {
                throw new ArgumentNullException("method");
            }

            if(method.ContainsGenericParameters) {
                throw new ArgumentException(Properties.Resources.Mock_MethodContainsGenericParameters, "method");
            }

            if(arguments == null) {
                arguments = new object[0];
            }

            IMockHandler defaultHandler = null;
            MockMethodEntry entry = FindMatchingMethodEntry(method, arguments);

            if (entry != null) {
                // Kept as a fallback: a call that breaks the sequence is still answered by this
                // handler instead of failing.
                defaultHandler = GetHandler(entry);
            }

            // The index is advanced before checking; every failure path below steps it back so a
            // mismatched call never consumes an expectation.
            _sequenceIndex++;
            
            // This call is beyond the end of the sequence, which is a failure unless a fallback
            // handler exists.
            if(SequenceIndex >= Sequence.Count) {
                _sequenceIndex--;
                if (defaultHandler == null) {
                    // GetSequenceException also records the first failure, so Verify reports it
                    // even if this throw is caught.
                    throw GetSequenceException(Properties.Resources.SequenceMock_TooManyCalls, method.ReflectedType.FullName, method.Name);
                }

                return defaultHandler.InvokeMethod(Instance, method, arguments);
            }

            KeyValuePair<MockMethodEntry, IMockHandler> pair = Sequence[SequenceIndex];
            MockMethodEntry expectedEntry = pair.Key;

            // The checks run in this order: type, name, generic arguments, argument count, then
            // each argument. The first mismatch decides which message is given.
            if(expectedEntry.Method.ReflectedType != method.ReflectedType) {
                _sequenceIndex--;
                if (defaultHandler == null) {
                    throw GetSequenceException(Properties.Resources.SequenceMock_TypeExpectationNotMet, expectedEntry.Method.ReflectedType.FullName, method.ReflectedType.FullName);
                }

                return defaultHandler.InvokeMethod(Instance, method, arguments);
			}

			if(!MockMethodResolver.NamesAreEqual(expectedEntry.Method.Name, method.Name)) {
                _sequenceIndex--;
                if (defaultHandler == null) {
                    throw GetSequenceException(Properties.Resources.SequenceMock_MethodExpectationNotMet, expectedEntry.Method.ReflectedType.FullName, expectedEntry.Method.Name, method.Name);
                }

                return defaultHandler.InvokeMethod(Instance, method, arguments);
            }

			int genericQuality = 0;
			MethodInfo parametricCallingMethod = null;
            // parametricCallingMethod is produced here and used below when matching each argument
            // against the expected constraint.
            if (!MockMethodResolver.GenericArgumentsMatch(
				expectedEntry.Method,
				expectedEntry.Method.GetGenericArguments(),
				method.GetGenericArguments(),
				out genericQuality,
				out parametricCallingMethod))
            {
                _sequenceIndex--;
                if (defaultHandler == null) {
                    throw GetSequenceException(Properties.Resources.SequenceMock_GenericArgumentExpectationNotMet, expectedEntry.Method.ReflectedType.FullName, expectedEntry.Method.Name);
                }

                return defaultHandler.InvokeMethod(Instance, method, arguments);
            }

			// Counts are compared before the per-index loop so arguments[i] cannot go out of
			// range.
			if(expectedEntry.Arguments.Count != arguments.Length) {
                _sequenceIndex--;
                if (defaultHandler == null) {
                    throw GetSequenceException(Properties.Resources.SequenceMock_ArgumentCountExpectationNotMet, expectedEntry.Method.ReflectedType.FullName, expectedEntry.Method.Name, expectedEntry.Arguments.Count, arguments.Length);
                }

                return defaultHandler.InvokeMethod(Instance, method, arguments);
            }

			for(int i = 0;i < expectedEntry.Arguments.Count;i++) {
				byte argumentQuality = 0;
                // Each expected value may be a literal or a MockArgument constraint;
                // ArgumentMatches decides which applies.
                if (!MockMethodResolver.ArgumentMatches(parametricCallingMethod, i, expectedEntry.Arguments[i], arguments[i], out argumentQuality))
                {
					_sequenceIndex--;
                    if (defaultHandler == null) {
                        throw GetSequenceException(Properties.Resources.SequenceMock_ArgumentExpectationNotMet, expectedEntry.Method.ReflectedType.FullName, expectedEntry.Method.Name, method.GetParameters()[i].Name, expectedEntry.Arguments[i], arguments[i]);
                    }

                    return defaultHandler.InvokeMethod(Instance, method, arguments);
                }
			}            

			// Every check has passed, so the index stays advanced and this expectation's own
			// handler produces the result.
			return Sequence[SequenceIndex].Value.InvokeMethod(Instance, method, arguments);
        }

        #endregion
        #region Private Methods
        private SequenceMockException GetSequenceException(string format, params object[] args) {
            SequenceMockException e = new SequenceMockException(String.Format(null, format, args));

            // Only the first failure is kept; a cascade of later mismatches does not hide its root
            // cause.
            if (_sequenceException == null) {
                _sequenceException = e;
            }

            return e;
        }
        #endregion
    }
}
