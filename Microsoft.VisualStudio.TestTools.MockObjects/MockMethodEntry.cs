using System;
using System.Reflection;
using System.Collections.Generic;

namespace Microsoft.VisualStudio.TestTools.MockObjects {
    /// <summary>
    /// Object used to identify a method that has been called on a mock.
    /// </summary>
    public class MockMethodEntry {
        /// <summary>
        /// The entry keeps the given method and argument array as they are; nothing here checks
        /// either for null.
        /// </summary>
        private MethodInfo _method;
        private Object[] _arguments;

        /// <summary>
        /// Initializes a new instance of the <see cref="MockMethodEntry"/> class.
        /// </summary>
        /// <param name="method">Method that was called.</param>
        /// <param name="arguments">Arguments passed to the method.</param>
        internal MockMethodEntry(MethodInfo method, Object[] arguments) {
            _method = method;
            _arguments = arguments;
        }

        /// <summary>
        /// Method that was called.
        /// </summary>
        public MethodInfo Method {
            get { return _method; }
        }

        /// <summary>
        /// Arguments passed to the method.
        /// </summary>
        public IList<Object> Arguments {
            // Returns the same array that was passed in, so changes made through this list show up
            // in every reader.
            get { return _arguments; }
        }
    }
}
