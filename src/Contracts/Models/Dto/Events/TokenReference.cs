namespace Melnotro.Sdk.Ids.Contracts.Models.Dto.Events
{
    /// <summary>
    /// Names a token session.
    /// </summary>
    public class TokenReference
    {
        /// <summary>
        /// Gets or sets the token identifier (the JWT "jti" claim).
        /// </summary>
        public string Jti { get; set; }

        /// <summary>
        /// Gets or sets the token expiry, in Unix seconds.
        /// </summary>
        public long Expiry { get; set; }
    }
}
