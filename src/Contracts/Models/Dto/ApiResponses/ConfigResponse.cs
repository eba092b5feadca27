using System.Collections.Generic;

namespace Melnotro.Sdk.Ids.Contracts.Models.Dto.ApiResponses
{
    /// <summary>
    /// The IDS answer to "api/clientconfig".
    /// </summary>
    public class ConfigResponse
    {
        /// <summary>
        /// Gets or sets the issuers whose tokens are accepted.
        /// </summary>
        public IList<string> AcceptedTokenIssuers { get; set; }
    }
}
