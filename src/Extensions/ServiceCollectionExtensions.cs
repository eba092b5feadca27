using System;
using Melnotro.Core.Diagnostics.ExceptionHandling.Infrastructure;
using Melnotro.Core.Diagnostics.ExceptionHandling.Services.Logging;
using Melnotro.Core.Diagnostics.Telemetry.Services;
using Melnotro.Sdk.Ids.Contracts.Models.Configs;
using Melnotro.Sdk.Ids.Contracts.Services.EventChannels;
using Melnotro.Sdk.Ids.Infrastructure.States;
using Melnotro.Sdk.Ids.Models.ValueObjects;
using Melnotro.Sdk.Ids.Services.Clients;
using Melnotro.Sdk.Ids.Services.EventChannels;
using Melnotro.Sdk.Ids.Services.Logging;
using Melnotro.Sdk.Ids.Services.Processing;
using Melnotro.Sdk.Ids.Services.Repositories;
using Melnotro.Sdk.Ids.Services.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace Melnotro.Sdk.Ids.Extensions
{
    /// <summary>
    /// Extensions for dependency injection handling for IDS event channel processing.
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        #region Public Functionality

        /// <summary>
        /// Adds the Ids events service infrastructure dependencies.
        /// </summary>
        /// <param name="collection">The dependency injection service collection.</param>
        /// <param name="eventChannelConfig">The IDS event channel configuration.</param>
        /// <param name="sessionDataCollection">
        /// A session data collection cleaner. Services internal to the IDS subsystem will handle notifications of active session
        /// creation changes and session closure. This allows clean-up of cached session data without knowing where the cached data
        /// is stored. Please ensure that the dependency is injected as a singleton.
        /// </param>
        /// <returns>The service collection.</returns>
        public static IServiceCollection AddIdsEvents(
            this IServiceCollection collection,
            IEventChannelUsageConfig eventChannelConfig,
            ICollectionCleaner<SessionDataKey> sessionDataCollection)
        {
            // The cleaner is registered as itself, a singleton instance, so the services that
            // track session closure resolve this very object.
            return collection
                .AddIdsEventsDependencies(eventChannelConfig)
                .AddSingleton(sessionDataCollection);
        }

        /// <summary>
        /// Adds the dependencies required to run IDS.
        /// </summary>
        /// <param name="collection">The dependency injection service collection.</param>
        /// <param name="eventChannelConfig">The IDS event channel configuration.</param>
        /// <returns>The service collection.</returns>
        private static IServiceCollection AddIdsEventsDependencies(
            this IServiceCollection collection,
            IEventChannelUsageConfig eventChannelConfig)
        {
            // Every registration is a singleton, so one provider holds a single connection
            // service, repository set and state store for the whole process.
            return collection
                .AddDiagnostics()
                .AddSingleton(eventChannelConfig)
                .AddSingleton<IKeyValueRepository<string, EventProcessingState>, KeyValueRepository<string, EventProcessingState>>()
                .AddSingleton<IKeyValueRepository<string, IDisposable>, DisposableObjectRepository<string, IDisposable>>()
                .AddSingleton<ISecurityTokensClient, SecurityTokensClient>()
                .AddSingleton<ISignalRConnectionBuilderFactory, SignalRConnectionBuilderFactory>()
                .AddSingleton<IEventChannelToggleService, EventChannelToggleService>()
                .AddSingleton<IEventProcessingService, EventProcessingService>()
                .AddSingleton<IEventChannelConnectionService, EventChannelConnectionService>();
        }

        /// <summary>
        /// Adds diagnostics services.
        /// </summary>
        /// <param name="collection">The dependency injection service collection.</param>
        /// <returns>The service collection.</returns>
        private static IServiceCollection AddDiagnostics(this IServiceCollection collection)
        {
            // The logger factory is chosen once at registration: setting the global factory later
            // does not reach services built from this collection, which keep the null factory.
            return collection
                .AddSingleton<ITelemetryMetricService>(new TelemetryMetricService(true))
                .AddSingleton<ITelemetryEventService>(new TelemetryEventService(true))
                .AddSingleton(GlobalLoggingState.IsExceptionLoggerFactorySet
                                  ? GlobalLoggingState.ExceptionLoggerFactory
                                  : new NullExceptionLoggerFactory());
        }

        #endregion Public Functionality
    }
}
