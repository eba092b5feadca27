/*
 * Decides whether log-out sync runs. The config flag must be true and the
 * MELNOTRO_SESSION_CACHE_SYNC_DISABLE environment variable must be unset, so setting it to any
 * value turns sync off. The variable is read again on every call.
 */
using Melnotro.Sdk.Ids.Contracts.Models.Configs;
using Melnotro.Sdk.Ids.Contracts.Services.EventChannels;
using System;

namespace Melnotro.Sdk.Ids.Services.EventChannels
{
    public class EventChannelToggleService : IEventChannelToggleService
    {
        private readonly IEventChannelUsageConfig config;

        public EventChannelToggleService(IEventChannelUsageConfig config)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public bool IsLogOutSyncEnabled() =>
            config.IsEnabled && Environment.GetEnvironmentVariable("MELNOTRO_SESSION_CACHE_SYNC_DISABLE") is null;
    }
}
