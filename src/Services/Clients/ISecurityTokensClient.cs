using System;
using System.Threading;
using System.Threading.Tasks;
using Melnotro.Sdk.Ids.Contracts.Models.Dto.ApiResponses;

namespace Melnotro.Sdk.Ids.Services.Clients
{
    /// <summary>
    /// Defines the functionality for an Ids security tokens client.
    /// </summary>
    public interface ISecurityTokensClient
    {
        /// <summary>
        /// Gets the security tokens associated with the current session.
        /// </summary>
        /// <param name="baseUri">The base URI</param>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="cancellation">The cancellation token.</param>
        /// <returns>An awaitable task containing the resulting security tokens response.</returns>
        Task<EventSecurityKeysResponse> GetSecurityTokenAsync(Uri baseUri, string sessionId, CancellationToken cancellation = default);
    }
}
