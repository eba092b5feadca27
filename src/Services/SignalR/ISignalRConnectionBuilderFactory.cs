using Melnotro.Sdk.Ids.Infrastructure.Builders;

namespace Melnotro.Sdk.Ids.Services.SignalR
{
    /// <summary>
    /// Defines a heavyweight factory for creating instances of signal r connection builder classes.
    /// </summary>
    public interface ISignalRConnectionBuilderFactory
    {
        /// <summary>
        /// Produces a new signal r connection builder instance.
        /// </summary>
        /// <returns>The signal r connection builder instance.</returns>
        ISignalRConnectionBuilder Create();
    }
}
