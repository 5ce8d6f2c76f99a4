using System;
using System.Reflection;
using System.Collections.Generic;

namespace Microsoft.VisualStudio.TestTools.MockObjects {

	/// <summary>
	/// Identifies a unique method in a type.
	/// </summary>
	public class MethodId {
		/// <summary>
		/// These three fields are read only when no method was given.
		/// </summary>
		private Type _type;
		private String _methodName;
		private Type[] _genericArguments;
		private MethodInfo _method;

		/// <summary>
		/// Initializes a new instance of the <see cref="MethodId"/> class.
		/// </summary>
		/// <param name="methodName">Name of the method.</param>
		public MethodId(String methodName) 
			: this(methodName, null) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MethodId"/> class.
		/// </summary>
		/// <param name="methodName">Name of the method.</param>
		/// <param name="genericArguments">Generic arguments of the method.</param>
		public MethodId(String methodName, params Type[] genericArguments) 
			: this(null, methodName, genericArguments) {

		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MethodId"/> class.
		/// </summary>
		/// <param name="type">Type the method belongs to.</param>
		/// <param name="methodName">Name of the method.</param>
		public MethodId(Type type, String methodName) 
			: this(type, methodName, null) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MethodId"/> class.
		/// </summary>
		/// <param name="type">Type the method belongs to.</param>
		/// <param name="methodName">Name of the method.</param>
		/// <param name="genericArguments">Generic arguments of the method.</param>
		public MethodId(Type type, String methodName, params Type[] genericArguments)
			: this(type, methodName, genericArguments, null) {
			// Runs after the private constructor has stored the fields, so a null name fails only
			// once assignment is done; the type may still be null.
			if (methodName == null) { throw new ArgumentNullException("methodName"); }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MethodId"/> class.
		/// </summary>
		/// <param name="method">Method that this instance should represent.</param>
		public MethodId(MethodInfo method)
			: this(null, null, null, method) {
			// Only the MethodInfo constructor requires a method; the name-based constructors leave
			// it null, so Method can return null.
			if (method == null) { throw new ArgumentNullException("method"); }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MethodId"/> class.
		/// </summary>
		/// <param name="type">Type on which the method is called.</param>
		/// <param name="methodName">Name of the method.</param>
		/// <param name="genericArguments">Generic arguments to the method.</param>
		/// <param name="method">Method that this instance should represent.</param>
		private MethodId(Type type, String methodName, Type[] genericArguments, MethodInfo method) {
			_type = type;
			_methodName = methodName;
			_genericArguments = genericArguments;
			_method = method;
		}

		/// <summary>
		/// Type on which the method is called.
		/// </summary>
		public Type Type {
			get { 
				// When built from a MethodInfo, the reflected type, name and generic arguments
				// come from that method and the stored fields are all null.
				if (_method != null) { return _method.ReflectedType; }
				return _type; 
			}
		}

		/// <summary>
		/// Name of the method.
		/// </summary>
		public String MethodName {
			get { 
				if (_method != null) { return _method.Name; }
				return _methodName; 
			}
		}

		/// <summary>
		/// Generic arguments to the method.
		/// </summary>
		public IList<Type> GenericArguments {
			get { 
				// GetGenericArguments returns an empty array for a non-generic method, whereas the
				// name-based constructors leave this null unless types are given.
				if (_method != null) { return _method.GetGenericArguments(); }
				return _genericArguments; 
			}
		}

		/// <summary>
		/// Method represented by this instance.
		/// </summary>
		public MethodInfo Method {
			get { return _method; }
		}
	}
}
