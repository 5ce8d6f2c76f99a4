using System;
namespace Microsoft.VisualStudio.TestTools.MockObjects
{
	/// <summary>
	/// A non-inheritable attribute that is applied to assemblies.
	/// </summary>
	[AttributeUsage(AttributeTargets.Assembly)]
	public sealed class MockAssemblyNameAttribute : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="title"></param>
		public MockAssemblyNameAttribute(string title)
		{
			_title = title;
		}
		private string _title;
		/// <summary>
		/// Gets the title
		/// </summary>
		public string Title { get => _title; }
	}
	/// <summary>
	///   This interface is used to query the Mock handlers if they implement a given method.
	/// </summary>
	public interface IMockQueryMethod
	{
		/// <summary>
		///   This method is called on the Mock handlers to check if a given handler is
		///   already registered for a method.
		/// </summary>
		/// <param name="obj"> Object on which the method is invoked. </param>
		/// <param name="method"> Method information. </param>
		/// <param name="arguments"> Arguments to the method. </param>
		/// <returns> <c>True</c> if a handler is already registered for the method, <c>false</c> otherwise. </returns>
		bool IsMocked(object obj, System.Reflection.MethodInfo method, object[] arguments);
	}
	/// <summary>
	///   This class is the default mock runtime handler. Invoked when a mocked method is accessed 
	///   without any expectations set. Also invoked for methods not currently mocked.
	/// </summary>
	public class MockDefaultHandler : IMockQueryMethod, IMockHandler
	{
		/// <summary>
		///   The Singleton instance.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
		public static readonly MockDefaultHandler Instance = new MockDefaultHandler();

		/// <summary>
		/// Private so that Instance stays the only default handler.
		/// </summary>
		private MockDefaultHandler()
		{
		}

		#region IMockQueryMethod Members

		/// <summary>
		///   This method is called on the Mock handlers to check if a given handler is
		///   already registered for a method (always)
		/// </summary>
		/// <param name="obj"> Object on which the method is invoked. </param>
		/// <param name="method"> Method information. </param>
		/// <param name="arguments"> Arguments to the method. </param>
		/// <returns> Always returns <c>false</c>. </returns>
		public bool IsMocked(object obj, System.Reflection.MethodInfo method, object[] arguments)
		{
			// The default handler answers every call by throwing, so it never claims a method as
			// mocked.
			return false;
		}

		#endregion

		#region IMockHandler Members
		/// <summary>
		/// Always throws exception
		/// </summary>
		/// <param name="obj">object</param>
		/// <param name="method">method</param>
		/// <param name="arguments">arguments</param>
		/// <returns>either null or object</returns>
		public object InvokeMethod(object obj, System.Reflection.MethodInfo method, object[] arguments)
		{
			if (method == null)
			{
				throw new ArgumentNullException("method");
			}
			// Reaching this handler means no expectation covers the call; the message names the
			// reflected type and the method.
			throw new MockNotImplementedException(
				string.Format(
				  null,
				  Properties.Resources.MockDefaultHandler_NotImplemented,
				  method.ReflectedType.FullName,
				  method.Name));
		}


		#endregion
	}
	/// <summary>
	///   This class represents a static mock handler. When the mocked method is invoked,
	///   it sets the output arguments and returns the return value stored in the class. 
	/// </summary>
	public class MockStaticHandler : IMockHandler
	{
		/// <summary>
		///   Constructor
		/// </summary>
		/// <param name="method"> The method that returns the expectation. </param>
		/// <param name="outputArguments"> The output arguments. </param>
		/// <param name="returnValue"> The return value. </param>
		public MockStaticHandler(System.Reflection.MethodInfo method, object[] outputArguments, object returnValue)
		{
			if (method == null)
			{
				throw new ArgumentNullException("method");
			}
			var parameters = method.GetParameters();			
			var hasNotOutputReferenceParameters = false;
			var hasOutputReferenceParameters = false;
			foreach (var parameter in parameters)
			{
				// By-reference and pointer parameter types report an element type; arrays are
				// excluded because they report one too.
				if (!parameter.ParameterType.IsArray &&
					parameter.ParameterType.HasElementType)
				{
					if (!parameter.IsOut)
					{
						hasNotOutputReferenceParameters = true;
					}
					else
					{
						hasOutputReferenceParameters = true;
					}
				}
			}

			// A method with no by-reference parameters takes no output arguments at all, so any
			// supplied array is rejected.
			if (!hasNotOutputReferenceParameters && !hasOutputReferenceParameters && outputArguments != null)
			{
				throw new System.ArgumentException(
				  Properties.Resources.MockStaticHandler_OutputArgumentsSpecifiedWhenNotRequired);
			}

			// Only out parameters force output values; a method with nothing but ref parameters
			// may still be given null.
			if ((hasOutputReferenceParameters) && outputArguments == null)
			{
				throw new System.ArgumentException(
				  Properties.Resources.MockStaticHandler_OutputArgumentsNotSpecifiedWhenRequired);
			}

			// Output arguments need one slot per parameter; slots for parameters that are not
			// by-reference are skipped by the type check.
			if (outputArguments != null &&
					!MockMethodResolver.ArgumentTypesMatch(parameters, outputArguments, true))
			{
				throw new System.ArgumentException(
				  Properties.Resources.MockStaticHandler_OutputArgumentsDoNotMatchMethod);
			}

			// For a void method only a null return value passes this check.
			if (!MockMethodResolver.ArgumentTypeMatches(method.ReturnType, returnValue, true))
			{
				throw new System.ArgumentException(
				  Properties.Resources.MockStaticHandler_ReturnValueDoesNotMatchMethod);
			}

			// Both values are fixed here and returned unchanged on every invocation.
			_outputArguments = outputArguments;
			_returnValue = returnValue;
		}

		private object[] _outputArguments;
		/// <summary>
		///   ReadOnly property for the output arguments.
		/// </summary>
		public System.Collections.Generic.IList<object> OutputArguments
		{
			get
			{
				return _outputArguments;
			}
		}

		private object _returnValue;

		/// <summary>
		///   ReadOnly property for the return value.
		/// </summary>
		public object ReturnValue
		{
			get
			{
				return _returnValue;
			}
		}

		#region IMockHandler Members

		/// <summary>
		///   This method handles the "invoke" call from the mocked method and updates the
		///   output arguments and return value.
		/// </summary>
		/// <param name="obj"> Object on which this method is invoked. </param>
		/// <param name="method"> Method info. </param>
		/// <param name="arguments"> The arguments to the actual method. </param>
		/// <returns> Returns the return value for the method. </returns>
		public object InvokeMethod(object obj, System.Reflection.MethodInfo method, object[] arguments)
		{
			// The stored outputs overwrite the caller's argument array from index 0, so
			// by-reference values written here flow back to the caller. CopyTo throws if that
			// array is shorter.
			if (_outputArguments != null)
			{
				if (arguments != null)
				{
					_outputArguments.CopyTo(arguments, 0);
				}
			}

			// The same stored object is returned on every call.
			return _returnValue;
		}

		#endregion
	}
	/// <summary>
	///   Delegate that represents a mock object method.
	/// </summary>
	[System.Diagnostics.CodeAnalysis.SuppressMessage(
	  "Microsoft.Naming",
	  "CA1711:IdentifiersShouldNotHaveIncorrectSuffix")]
	public delegate object MockDelegate(object obj, System.Reflection.MethodInfo method, object[] arguments);

	/// <summary>
	///   This interface defines the contract between the runtime mock method and the mock framework.
	/// </summary>
	public interface IMockHandler
	{
		/// <summary>
		///   This method is called to allow mock objects to execute an action ahead
		///   of an expectation.
		/// </summary>
		/// <param name="obj"> Object on which the method is invoked. </param>
		/// <param name="method"> Method information. </param>
		/// <param name="arguments"> Arguments to the method. </param>
		/// <returns> Return value from the method. </returns>
		object InvokeMethod(object obj, System.Reflection.MethodInfo method, object[] arguments);
	}

	/// <summary>
	///   This class represents a mock handler to throw an exception if the mocked method is invoked
	/// </summary>
	public class MockExceptionHandler : IMockHandler
	{
		/// <summary>
		///   Constructor
		/// </summary>
		/// <param name="exception"> exception to be thrown </param>
		public MockExceptionHandler(System.Exception exception)
		{
			// A null exception is refused here, so InvokeMethod always has something to throw.
			if (exception == null)
			{
				throw new ArgumentNullException("exception");
			}

			_exception = exception;
		}

		private System.Exception _exception;

		/// <summary>
		///   Gets the exception.
		/// </summary>
		public System.Exception Exception
		{
			get
			{
				return _exception;
			}
		}

		#region IMockHandler Members
		/// <summary>
		/// Throws the exception
		/// </summary>
		/// <param name="obj">object</param>
		/// <param name="method">method</param>
		/// <param name="arguments">arguments</param>
		/// <returns>object</returns>
		public object InvokeMethod(object obj, System.Reflection.MethodInfo method, object[] arguments)
		{
			// The same stored instance is thrown on every call, so its stack trace is reset each
			// time.
			throw _exception;
		}

		#endregion
	}


}
