// Stands in for the outside Melnotro.Core.Diagnostics package, which can't be had here.
using Melnotro.Core.Diagnostics.ExceptionHandling.Services.Logging;

namespace Melnotro.Core.Diagnostics.ExceptionHandling.Infrastructure
{
    /// <summary>
    /// The process-wide exception logging state, set by the host.
    /// </summary>
    public static class GlobalLoggingState
    {
        /// <summary>
        /// Gets or sets the host's exception logger factory.
        /// </summary>
        public static IExceptionLoggerFactory ExceptionLoggerFactory { get; set; }

        /// <summary>
        /// Gets whether the host has set an exception logger factory.
        /// </summary>
        public static bool IsExceptionLoggerFactorySet => ExceptionLoggerFactory is not null;
    }
}
