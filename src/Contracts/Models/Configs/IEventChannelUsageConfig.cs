namespace Melnotro.Sdk.Ids.Contracts.Models.Configs
{
    /// <summary>
    /// Defines the IDS event channel usage configuration.
    /// </summary>
    public interface IEventChannelUsageConfig
    {
        /// <summary>
        /// Gets whether the event channel is used to keep the session cache in step with IDS logouts.
        /// </summary>
        bool IsEnabled { get; }
    }
}
