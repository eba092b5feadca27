/*
 * Supplies no logger, and callers reach it through ?., so exception logging is skipped.
 */
using Melnotro.Core.Diagnostics.ExceptionHandling.Services.Logging;

namespace Melnotro.Sdk.Ids.Services.Logging
{
    public class NullExceptionLoggerFactory : IExceptionLoggerFactory
    {
        public IExceptionLogger CreateLogger() => null;
    }
}
