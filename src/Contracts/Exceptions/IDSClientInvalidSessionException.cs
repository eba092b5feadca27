using System;

namespace Melnotro.Sdk.Ids.Contracts.Exceptions
{
    /// <summary>
    /// Thrown when a session presented to the IDS client is not valid.
    /// </summary>
    public class IDSClientInvalidSessionException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IDSClientInvalidSessionException"/> class.
        /// </summary>
        /// <param name="message">The error message.</param>
        /// <param name="sessionId">The invalid session identifier, or empty where it is not known.</param>
        public IDSClientInvalidSessionException(string message, string sessionId) : base(message)
        {
            this.SessionId = sessionId;
        }

        /// <summary>
        /// Gets the invalid session identifier, or empty where it is not known.
        /// </summary>
        public string SessionId { get; }
    }
}
