/*
 * Integration tests of the IDS event channel against the local IDS server that the fixture runs.
 * Each test seeds the shared cache with two users and two tokens. It then connects by session, by
 * key, through the static wrapper, or with sync turned off. Next it posts a logout naming one user
 * and one token. Finally it waits until exactly those two entries leave the cache while the other
 * two stay.
 */
using Melnotro.Core.Diagnostics.Telemetry.Services;
using Melnotro.Sdk.Ids.Contracts.Models.Dto.Events;
using Melnotro.Sdk.Ids.Extensions;
using Melnotro.Sdk.Ids.Infrastructure.StaticWrappers;
using Melnotro.Sdk.Ids.Models.Configs;
using Melnotro.Sdk.Ids.Models.ValueObjects;
using Melnotro.Sdk.Ids.Services.EventChannels;
using Melnotro.Sdk.Ids.Services.Repositories;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Melnotro.Sdk.Ids.Tests
{
    /// <summary>
    /// Tests in one xUnit collection share the fixture instance and don't run in parallel with each
    /// other.
    /// </summary>
    [Collection(nameof(IdsServerFixture))]
    public sealed class EventChannelTests : IDisposable
    {
        private readonly IdsServerFixture ids;
        private readonly KeyValueRepository<SessionDataKey, string> cache = new();
        private readonly RecordingTelemetry telemetry = new();
        /// <summary>
        /// Fresh GUIDs for each test instance keep tests apart, because the server sends every
        /// logout to all open streams, including connections left open by earlier tests.
        /// </summary>
        private readonly UserReference user = new() { UserId = Guid.NewGuid().ToString(), TenantId = "t1" };
        private readonly UserReference otherUser = new() { UserId = Guid.NewGuid().ToString(), TenantId = "t1" };
        private readonly TokenReference token = new() { Jti = Guid.NewGuid().ToString() };
        private readonly TokenReference otherToken = new() { Jti = Guid.NewGuid().ToString() };
        private ServiceProvider provider;

        public EventChannelTests(IdsServerFixture ids)
        {
            this.ids = ids;
            foreach (var key in this.Keys())
            {
                this.cache.TryAdd(key, key.ToString());
            }
        }

        [Fact]
        public async Task ConnectBySessionReceivesLogOutsAndHoldsItsSlot()
        {
            var service = this.Service();

            // The IDS URL as a user writes it, with no slash after its tenant path.
            Assert.True(await service.TryConnectAsync(this.ids.HttpUrl.AbsoluteUri.TrimEnd('/'), "session-1"));
            // The first connection holds the slot, so a second connect on the same service is
            // refused even with another URL and session.
            Assert.False(await service.TryConnectAsync(this.ids.Issuer, "session-2"));

            await this.AssertLogOutRemovesNamedSessionsAsync();
        }

        [Fact]
        public async Task ConnectByKeyFreesTheSlotOfATokenTheIdsDidNotIssue()
        {
            var service = this.Service();

            // The server answers 401 to any event channel token it did not issue. The connect then
            // throws, records ConnectFailed and frees the slot, so the next call with an issued
            // token succeeds.
            await Assert.ThrowsAsync<HttpClientException>(() => service.TryConnectByKeyAsync(this.ids.Issuer, "not-issued"));
            Assert.StartsWith("LogOutEventBatch-", (string)this.telemetry.Single("ConnectFailed")["ConnectionType"]);

            Assert.True(await service.TryConnectByKeyAsync(this.ids.Issuer, await this.ids.TokenAsync("alice")));
            await this.AssertLogOutRemovesNamedSessionsAsync();
        }

        [Fact]
        public void StaticStartConnectsWithoutDependencyInjection()
        {
            IdsEventsWrapper.TryUseIdsEvents(this.ids.HttpUrl, () => "session-3", this.cache);

            // The logout is posted again on each try because the server writes only to streams
            // already open, and the static start may not have connected yet.
            Assert.True(IdsServerFixture.Eventually(() =>
            {
                this.ids.LogOutAsync(new LogOutEventBatch { Users = new[] { this.user } }).Wait();
                return !this.cache.TryGet(new SessionDataKey(this.user), out _);
            }));
        }

        [Fact]
        public async Task SyncOffOpensNoConnection()
        {
            Assert.False(await this.Service(enabled: false).TryConnectAsync(this.ids.HttpUrl.AbsoluteUri, "session-4"));
            // Service overwrites this.provider, so the first provider is disposed here before the
            // second one is built.
            this.provider.Dispose();
            // The variable turns sync off even though the config enables it. It is cleared in
            // finally because it affects the whole process.
            Environment.SetEnvironmentVariable("MELNOTRO_SESSION_CACHE_SYNC_DISABLE", "1");
            try
            {
                Assert.False(await this.Service().TryConnectAsync(this.ids.HttpUrl.AbsoluteUri, "session-5"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MELNOTRO_SESSION_CACHE_SYNC_DISABLE", null);
            }

            // No connection was opened, so after a second the user is still cached.
            await this.ids.LogOutAsync(new LogOutEventBatch { Users = new[] { this.user } });
            await Task.Delay(1000);
            Assert.True(this.cache.TryGet(new SessionDataKey(this.user), out _));
        }

        public void Dispose() => this.provider?.Dispose();

        /// <summary>
        /// Builds a new provider on each call and replaces the field; Dispose frees only the last
        /// one.
        /// </summary>
        private IEventChannelConnectionService Service(bool enabled = true)
        {
            this.provider = new ServiceCollection()
                .AddIdsEvents(new EventChannelUsageConfig { IsEnabled = enabled }, this.cache)
                .AddSingleton<ITelemetryEventService>(this.telemetry)
                .BuildServiceProvider();
            return this.provider.GetRequiredService<IEventChannelConnectionService>();
        }

        private async Task AssertLogOutRemovesNamedSessionsAsync()
        {
            // The server reports how many open streams received the frame, so a count of at least
            // 1 means this connection was listening.
            Assert.True(await this.ids.LogOutAsync(new LogOutEventBatch { SequenceId = 1, Users = new[] { this.user }, Tokens = new[] { this.token } }) >= 1);

            Assert.True(IdsServerFixture.Eventually(() => this.cache.TryGet(new SessionDataKey(this.user), out _) == false
                                                          && this.cache.TryGet(new SessionDataKey(this.token), out _) == false));
            // The order follows Keys: user and token are removed, otherUser and otherToken stay.
            Assert.Equal(new[] { false, true, false, true }, this.Keys().Select(key => this.cache.TryGet(key, out _)));
        }

        private SessionDataKey[] Keys() =>
            new[] { new SessionDataKey(this.user), new SessionDataKey(this.otherUser), new SessionDataKey(this.token), new SessionDataKey(this.otherToken) };
    }
}
