using System;
using System.Runtime.Serialization;

namespace Microsoft.VisualStudio.TestTools.MockObjects {
    
    /// <summary>
    /// Exception representing that a method was called but was not expected by the unit test.
    /// </summary>
    [Serializable]
    public class MockNotImplementedException : NotImplementedException {
        /// <summary>
        /// Initializes a new instance of the <see cref="MockNotImplementedException"/> class.
        /// </summary>
        public MockNotImplementedException() 
            : base(Microsoft.VisualStudio.TestTools.MockObjects.Properties.Resources.MockNotImplementedException_Message) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MockNotImplementedException"/> class.
        /// </summary>
        /// <param name="message">Message to include with the exception.</param>
        public MockNotImplementedException(String message) 
            : base(message) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MockNotImplementedException"/> class.
        /// </summary>
        /// <param name="message">Message to include with the exception.</param>
        /// <param name="inner">Inner exception.</param>
        public MockNotImplementedException(String message, Exception inner) 
            : base(message, inner) {
        }

		/// <summary>
		/// Initializes a new instance of the <see cref="MockNotImplementedException"/> class.
		/// </summary>
		/// <param name="info">Serialization information.</param>
		/// <param name="context">Streaming context.</param>
		protected MockNotImplementedException(SerializationInfo info, StreamingContext context) 
            : base(info, context) {
        }
    }
}
