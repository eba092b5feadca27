/*
 * Unit tests of log-out batch processing, session key equality and the sync toggle. Each test gets
 * a cache seeded with Alice, Bob, Token1 and Token2. Processor builds a new container over that
 * cache and the recording telemetry, so the service under test removes entries from it directly.
 * Cached reports which keys are still present, always in the order Alice, Bob, Token1, Token2.
 */
using Melnotro.Core.Diagnostics.ExceptionHandling.Infrastructure;
using Melnotro.Core.Diagnostics.Telemetry.Services;
using Melnotro.Sdk.Ids.Contracts.Models.Dto.Events;
using Melnotro.Sdk.Ids.Extensions;
using Melnotro.Sdk.Ids.Models.Configs;
using Melnotro.Sdk.Ids.Models.ValueObjects;
using Melnotro.Sdk.Ids.Services.EventChannels;
using Melnotro.Sdk.Ids.Services.Processing;
using Melnotro.Sdk.Ids.Services.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Melnotro.Sdk.Ids.Tests
{
    public class EventProcessingTests
    {
        /// <summary>
        /// These references are shared by every test. Tests build new objects with equal values to
        /// show that matching is by value, not by reference.
        /// </summary>
        private static readonly UserReference Alice = new() { UserId = "alice", TenantId = "t1" };
        private static readonly UserReference Bob = new() { UserId = "bob", TenantId = "t1" };
        private static readonly TokenReference Token1 = new() { Jti = "jti-1" };
        private static readonly TokenReference Token2 = new() { Jti = "jti-2" };

        private readonly KeyValueRepository<SessionDataKey, string> cache = new();
        private readonly RecordingTelemetry telemetry = new();

        public EventProcessingTests()
        {
            foreach (var key in new[] { new SessionDataKey(Alice), new SessionDataKey(Bob), new SessionDataKey(Token1), new SessionDataKey(Token2) })
            {
                this.cache.TryAdd(key, key.ToString());
            }
        }

        [Fact]
        public void ProcessRemovesExactlyTheNamedSessions()
        {
            // The new objects equal Alice and jti-2 in value, so only Alice and Token2 are
            // removed, giving false, true, true, false.
            this.Processor().Process(new LogOutEventBatch
            {
                SequenceId = 1,
                Users = new[] { new UserReference { UserId = "alice", TenantId = "t1" } },
                Tokens = new[] { new TokenReference { Jti = "jti-2" } }
            });

            Assert.Equal(new[] { false, true, true, false }, this.Cached());
        }

        [Fact]
        public void ProcessTakesAMissingListAsEmpty()
        {
            var processor = this.Processor();
            // Each batch leaves one list null. A missing list removes nothing and records no
            // telemetry, so only Token1 and Bob go.
            processor.Process(new LogOutEventBatch { SequenceId = 1, Tokens = new[] { Token1 } });
            processor.Process(new LogOutEventBatch { SequenceId = 2, Users = new[] { Bob } });

            Assert.Equal(new[] { true, false, false, true }, this.Cached());
            Assert.Empty(this.telemetry.Events);
        }

        [Fact]
        public void ProcessLogsAndReportsANullBatchWithoutThrowing()
        {
            var logger = new RecordingLoggerFactory();
            // This static setting is process-wide and must be set before processing for the
            // failure to be logged. It is cleared in finally so it doesn't leak into other tests.
            GlobalLoggingState.ExceptionLoggerFactory = logger;
            try
            {
                // A null batch doesn't throw out of Process. It is logged once as a
                // NullReferenceException, reported as ProcessingFailed, and leaves all four
                // sessions cached.
                this.Processor().Process(null);
            }
            finally
            {
                GlobalLoggingState.ExceptionLoggerFactory = null;
            }

            Assert.IsType<NullReferenceException>(Assert.Single(logger.Logged).Exception);
            var failure = this.telemetry.Single("ProcessingFailed");
            Assert.Equal("LogOutEventBatch", failure["EventType"]);
            Assert.Equal(nameof(NullReferenceException), failure["ExceptionType"]);
            Assert.Equal(new[] { true, true, true, true }, this.Cached());
        }

        [Fact]
        public void SessionDataKeysMatchByJtiOrByUserAndTenant()
        {
            // Expiry takes no part in equality: a token key matches on jti alone.
            Assert.Equal(new SessionDataKey(Token1), new SessionDataKey(new TokenReference { Jti = "jti-1", Expiry = 99 }));
            Assert.NotEqual(new SessionDataKey(Token1), new SessionDataKey(Token2));
            Assert.Equal(new SessionDataKey(Alice), new SessionDataKey(new UserReference { UserId = "alice", TenantId = "t1" }));
            // Two user keys match only when both the user id and the tenant id match, so the same
            // user in tenant t2 is a different key.
            Assert.NotEqual(new SessionDataKey(Alice), new SessionDataKey(new UserReference { UserId = "alice", TenantId = "t2" }));
            Assert.NotEqual(new SessionDataKey(Alice), new SessionDataKey(Bob));
            // A user key and a token key are unequal whichever side Equals is called on.
            Assert.False(new SessionDataKey(Alice).Equals(new SessionDataKey(Token1)));
            Assert.False(new SessionDataKey(Token1).Equals(new SessionDataKey(Alice)));
        }

        [Fact]
        public void ToggleIsOffWhenTheConfigIsOffOrTheOverrideIsSet()
        {
            Assert.True(new EventChannelToggleService(new EventChannelUsageConfig { IsEnabled = true }).IsLogOutSyncEnabled());
            // A config left at its default is off.
            Assert.False(new EventChannelToggleService(new EventChannelUsageConfig()).IsLogOutSyncEnabled());
            // The override turns sync off even when the config is on. It is cleared in finally
            // because environment variables are process-wide.
            Environment.SetEnvironmentVariable("MELNOTRO_SESSION_CACHE_SYNC_DISABLE", "1");
            try
            {
                Assert.False(new EventChannelToggleService(new EventChannelUsageConfig { IsEnabled = true }).IsLogOutSyncEnabled());
            }
            finally
            {
                Environment.SetEnvironmentVariable("MELNOTRO_SESSION_CACHE_SYNC_DISABLE", null);
            }
        }

        private IEventProcessingService Processor() =>
            new ServiceCollection()
                .AddIdsEvents(new EventChannelUsageConfig { IsEnabled = true }, this.cache)
                .AddSingleton<ITelemetryEventService>(this.telemetry)
                .BuildServiceProvider()
                .GetRequiredService<IEventProcessingService>();

        private bool[] Cached() =>
            new[] { new SessionDataKey(Alice), new SessionDataKey(Bob), new SessionDataKey(Token1), new SessionDataKey(Token2) }
                .Select(key => this.cache.TryGet(key, out _))
                .ToArray();
    }
}
