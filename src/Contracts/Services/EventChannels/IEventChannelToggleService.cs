namespace Melnotro.Sdk.Ids.Contracts.Services.EventChannels
{
    /// <summary>
    /// Defines functionality for deciding whether the IDS event channel is used.
    /// </summary>
    public interface IEventChannelToggleService
    {
        /// <summary>
        /// Gets whether logouts sent over the IDS event channel are synchronized into the session cache.
        /// </summary>
        /// <returns>Whether log-out synchronization is enabled.</returns>
        bool IsLogOutSyncEnabled();
    }
}
