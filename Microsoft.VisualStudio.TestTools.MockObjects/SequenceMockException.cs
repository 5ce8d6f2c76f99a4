using System;
using System.Runtime.Serialization;

namespace Microsoft.VisualStudio.TestTools.MockObjects {

    /// <summary>
    /// Exception raised when a method was called that did not exist in the expected sequence.
    /// </summary>
    [Serializable]
    public class SequenceMockException : InvalidOperationException {

        /// <summary>
        /// Initializes a new instance of the <see cref="SequenceMockException"/> class.
        /// </summary>
        public SequenceMockException()
            : base(Microsoft.VisualStudio.TestTools.MockObjects.Properties.Resources.SequenceMockException_Message) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SequenceMockException"/> class with a custom exception message.
        /// </summary>
        /// <param name="message">Message to include with the exception.</param>
        public SequenceMockException(String message)
            : base(message) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SequenceMockException"/> class.
        /// </summary>
        /// <param name="message">Message to include with the exception.</param>
        /// <param name="inner">Inner exception.</param>
        public SequenceMockException(String message, Exception inner) 
            : base(message, inner) {
        }

		/// <summary>
		/// Initializes a new instance of the <see cref="SequenceMockException"/> class.
		/// </summary>
		/// <param name="info">Serialization information.</param>
		/// <param name="context">Streaming context.</param>
		protected SequenceMockException(SerializationInfo info, StreamingContext context) 
            : base(info, context) {
        }
    }
}
