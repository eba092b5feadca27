using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Melnotro.Sdk.Ids.Contracts.Exceptions;
using Melnotro.Sdk.Ids.Contracts.Models.Dto.Events;
using Melnotro.Sdk.Ids.Jwt;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace Melnotro.Sdk.Ids.Tests
{
    /// <summary>
    /// Joining the collection gives every test here the one shared server process.
    /// </summary>
    [Collection(nameof(IdsServerFixture))]
    public class JwtValidationTests
    {
        private readonly IdsServerFixture ids;

        public JwtValidationTests(IdsServerFixture ids) => this.ids = ids;

        [Fact]
        public async Task FromIdsUrlTrustsTheConfiguredIssuers()
        {
            var token = await this.ids.TokenAsync("alice");
            // A negative lifetime gives a token whose expiry is already past, so it fails as
            // expired and not on its signature.
            var expired = await this.ids.TokenAsync("alice", lifetime: -300);
            var foreign = ForeignToken(this.ids.Issuer);

            var validator = await JwtValidatorFactory.FromIdsUrlAsync(this.ids.HttpUrl);
            Assert.Equal("alice", (await validator.ValidateJwtAsync(token)).Subject);
            Assert.Null(await validator.ValidateJwtAsync(expired));
            Assert.Null(await validator.ValidateJwtAsync(foreign));
            await Assert.ThrowsAsync<SecurityTokenExpiredException>(() => validator.ValidateJwtAsync(expired, raiseException: true));
            // ThrowsAny also accepts subclasses, such as the key-not-found exception raised when
            // no published key matches the token's key id.
            await Assert.ThrowsAnyAsync<SecurityTokenInvalidSignatureException>(() => validator.ValidateJwtAsync(foreign, raiseException: true));

            // The synchronous factory must produce a validator that gives the same results as the
            // async one.
            validator = JwtValidatorFactory.FromIdsUrl(this.ids.HttpUrl);
            Assert.Equal("alice", validator.ValidateJwt(token).Subject);
            Assert.Null(validator.ValidateJwt(expired));
            Assert.Null(validator.ValidateJwt(foreign));
            Assert.Throws<SecurityTokenExpiredException>(() => validator.ValidateJwt(expired, raiseException: true));
            Assert.ThrowsAny<SecurityTokenInvalidSignatureException>(() => validator.ValidateJwt(foreign, raiseException: true));
        }

        [Fact]
        public async Task FromIdsUrlAsyncGivesNoValidatorWithoutAClientConfigAndAsksAgain()
        {
            var missing = new Uri(this.ids.HttpUrl, "no-ids/");

            Assert.Null(await JwtValidatorFactory.FromIdsUrlAsync(missing));
            // The second call checks that a failed lookup still returns null when asked again.
            Assert.Null(await JwtValidatorFactory.FromIdsUrlAsync(missing));
        }

        [Fact]
        public async Task FromIssuersChecksTheIssuerBeforeAnyFetch()
        {
            // Built from an issuer list alone, so tokens naming an unlisted issuer are rejected on
            // the issuer check.
            var validator = JwtValidatorFactory.FromIssuers(new Uri(this.ids.Issuer));

            Assert.Equal("bob", validator.ValidateJwt(await this.ids.TokenAsync("bob")).Subject);
            Assert.Null(validator.ValidateJwt(ForeignToken("https://unlisted.invalid/")));
            Assert.Null(await validator.ValidateJwtAsync(ForeignToken("https://unlisted.invalid/")));
        }

        [Fact]
        public async Task FromIdentityEndpointChecksTheIssuerOnlyWhenGiven()
        {
            var token = await this.ids.TokenAsync("carol");

            // The endpoint is given with and without the trailing slash, and both forms must
            // validate the same token.
            Assert.Equal("carol", JwtValidatorFactory.FromIdentityEndpoint(this.ids.HttpUrl, forceHttps: false).ValidateJwt(token).Subject);
            Assert.Equal("carol", JwtValidatorFactory.FromIdentityEndpoint(new Uri(this.ids.HttpUrl.AbsoluteUri.TrimEnd('/')), forceHttps: false).ValidateJwt(token).Subject);
            // Here the issuer is both the endpoint and the expected issuer, with forceHttps left
            // at its default.
            Assert.Equal("carol", (await JwtValidatorFactory.FromIdentityEndpoint(new Uri(this.ids.Issuer), this.ids.Issuer).ValidateJwtAsync(token)).Subject);
            // The expected issuer differs from the token's, so validation fails even though the
            // signature is good.
            Assert.Null(JwtValidatorFactory.FromIdentityEndpoint(this.ids.HttpUrl, "https://other.invalid/", false).ValidateJwt(token));
        }

        [Fact]
        public async Task RevokedTokensFailOnceTheyAreRemoved()
        {
            // The sid becomes the token's session claim, which the revocation exception reports
            // later.
            var token = await this.ids.TokenAsync("dave", "session-9");
            var jwt = new JwtSecurityToken(token);
            var validator = JwtValidatorFactory.FromIssuers(new Uri(this.ids.Issuer));
            Assert.True(validator.IsJwt(token));
            Assert.False(validator.IsJwt("plain-session-id"));

            // A revocation entry is keyed by the token's jti and its expiry in Unix seconds, both
            // read from the parsed token.
            var reference = new TokenReference { Jti = jwt.Id, Expiry = new DateTimeOffset(jwt.ValidTo).ToUnixTimeSeconds() };
            Assert.True(validator.TryRemoveTokenSession(reference));
            // Removing the same reference a second time reports false.
            Assert.False(validator.TryRemoveTokenSession(reference));

            Assert.Null(validator.ValidateJwt(token));
            var denied = Assert.Throws<IDSClientInvalidSessionException>(() => validator.ValidateJwt(token, raiseException: true));
            // The exception's Data carries the revoked token's jti and sid.
            Assert.Equal(jwt.Id, denied.Data["jti"]);
            Assert.Equal("session-9", denied.Data["sid"]);
        }

        [Fact]
        public async Task SmartTokenManagerRoutesEachKindOfSession()
        {
            var token = await this.ids.TokenAsync("erin");
            var expired = await this.ids.TokenAsync("erin", lifetime: -300);
            var invalidated = new List<string>();
            // Records each session it is given and returns a marker, so the assertions can tell an
            // invalidation apart from a continuation.
            string Invalidate(string session)
            {
                invalidated.Add(session);
                return "invalidated";
            }

            // The user resolver maps only erin to a user. It returns null for frank, and the
            // assertion below shows that such a token goes to the continuation.
            var manager = TokenManagerFactory<string>.FromValidator(
                Invalidate, (sub, session) => sub == "erin" ? "user:" + sub : null, JwtValidatorFactory.FromIssuers(new Uri(this.ids.Issuer)));
            // A value that is not a JWT goes straight to the continuation.
            Assert.Equal("continued", manager.Process("plain-session-id", _ => "continued"));
            Assert.Equal("user:erin", manager.Process(token, _ => "continued"));
            Assert.Equal("continued", manager.Process(await this.ids.TokenAsync("frank"), _ => "continued"));
            // An expired token goes to the invalidation callback.
            Assert.Equal("invalidated", manager.Process(expired, _ => "continued"));

            invalidated.Clear();
            // Of the three values, only the expired token reaches Invalidate; the plain id and the
            // valid token leave the list untouched.
            new[] { "plain-session-id", token, expired }.ToList().ForEach(manager.ProcessCached);
            Assert.Equal(new[] { expired }, invalidated);

            // With no validator, even the expired token continues. The list still holding one
            // entry afterwards shows that ProcessCached did not invalidate it either.
            manager = TokenManagerFactory<string>.FromValidator(Invalidate, (_, _) => "user", null);
            Assert.Equal("continued", manager.Process(expired, _ => "continued"));
            manager.ProcessCached(expired);
            Assert.Equal(new[] { expired }, invalidated);
        }

        /// <summary>
        /// A token for the given issuer, signed with a key that no issuer publishes.
        /// </summary>
        private static string ForeignToken(string issuer) =>
            new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
                issuer,
                claims: new[] { new Claim("sub", "mallory"), new Claim("jti", Guid.NewGuid().ToString()) },
                expires: DateTime.UtcNow.AddHours(1),
                signingCredentials: new SigningCredentials(new RsaSecurityKey(RSA.Create(2048)) { KeyId = "foreign" }, SecurityAlgorithms.RsaSha256)));
    }
}
