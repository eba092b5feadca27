// Stands in for the outside Melnotro.Core.Diagnostics package, which can't be had here.
using System;

namespace Melnotro.Core.Diagnostics.ExceptionHandling.Services.Logging
{
    /// <summary>
    /// Logs exceptions.
    /// </summary>
    public interface IExceptionLogger
    {
        /// <summary>
        /// Logs an exception.
        /// </summary>
        /// <param name="message">What was being done when the exception was thrown.</param>
        /// <param name="exception">The exception.</param>
        void LogException(string message, Exception exception);
    }
}
