using System.Threading.Tasks;

namespace Melnotro.Sdk.Ids.Services.EventChannels
{
    /// <summary>
    /// Defines functionality for connecting to the IDS event service.
    /// </summary>
    public interface IEventChannelConnectionService
    {
        /// <summary>
        /// Attempts to asynchronously connect to the IDS events channel with a session identifier.
        /// </summary>
        /// <param name="baseServiceUrl">The base IDS service URL.</param>
        /// <param name="sessionId">The session identifier.</param>
        /// <returns>An awaitable task containing whether the connection attempt was successful.</returns>
        Task<bool> TryConnectAsync(string baseServiceUrl, string sessionId);

        /// <summary>
        /// Attempts to asynchronously connect to the IDS events channel with a session authentication token.
        /// </summary>
        /// <param name="baseServiceUrl">The base IDS service URL.</param>
        /// <param name="authToken">The session authentication token.</param>
        Task<bool> TryConnectByKeyAsync(string baseServiceUrl, string authToken);
    }
}
