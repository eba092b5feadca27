using System.Collections.Generic;

namespace Melnotro.Sdk.Ids.Contracts.Models.Dto.ApiResponses
{
    /// <summary>
    /// The IDS answer to "api/eventchannels/securitytokens".
    /// </summary>
    public class EventSecurityKeysResponse
    {
        /// <summary>
        /// Gets or sets the keys that authenticate an event channel connection.
        /// </summary>
        public IList<string> Keys { get; set; }
    }
}
