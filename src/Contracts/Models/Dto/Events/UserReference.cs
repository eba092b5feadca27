namespace Melnotro.Sdk.Ids.Contracts.Models.Dto.Events
{
    /// <summary>
    /// Names a user of a tenant.
    /// </summary>
    public class UserReference
    {
        /// <summary>
        /// Gets or sets the user identifier.
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// Gets or sets the tenant identifier.
        /// </summary>
        public string TenantId { get; set; }
    }
}
