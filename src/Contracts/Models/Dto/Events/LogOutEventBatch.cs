using System.Collections.Generic;

namespace Melnotro.Sdk.Ids.Contracts.Models.Dto.Events
{
    /// <summary>
    /// A batch of IDS logouts, sent over the event channel as hub "LogOut", method "Notify".
    /// </summary>
    public class LogOutEventBatch
    {
        /// <summary>
        /// Gets or sets the sequence identifier of the batch.
        /// </summary>
        public int SequenceId { get; set; }

        /// <summary>
        /// Gets or sets the users whose sessions are closed.
        /// </summary>
        public IList<UserReference> Users { get; set; }

        /// <summary>
        /// Gets or sets the token sessions that are closed.
        /// </summary>
        public IList<TokenReference> Tokens { get; set; }
    }
}
