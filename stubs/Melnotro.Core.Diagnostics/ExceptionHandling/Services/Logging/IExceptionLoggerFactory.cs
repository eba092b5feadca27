// Stands in for the outside Melnotro.Core.Diagnostics package, which can't be had here.
namespace Melnotro.Core.Diagnostics.ExceptionHandling.Services.Logging
{
    /// <summary>
    /// Creates exception loggers.
    /// </summary>
    public interface IExceptionLoggerFactory
    {
        /// <summary>
        /// Creates an exception logger.
        /// </summary>
        /// <returns>The logger.</returns>
        IExceptionLogger CreateLogger();
    }
}
