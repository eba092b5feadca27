/*
 * Applies log-out batches to the session cache and tracks the last sequence id seen. Process
 * removes every session entry keyed by a listed user or token and then advances the stored
 * sequence state. ResetState clears that state, and the connection service calls it when a channel
 * reconnects or disconnects. The state object is created once under a fixed name in the
 * constructor and shared through the state repository.
 */
using Melnotro.Core.Diagnostics.ExceptionHandling.Services.Logging;
using Melnotro.Core.Diagnostics.Telemetry.Services;
using Melnotro.Sdk.Ids.Contracts.Models.Dto.Events;
using Melnotro.Sdk.Ids.Infrastructure.States;
using Melnotro.Sdk.Ids.Models.ValueObjects;
using Melnotro.Sdk.Ids.Services.Repositories;
using System;
using System.Linq;

namespace Melnotro.Sdk.Ids.Services.Processing
{
    public class EventProcessingService : IEventProcessingService
    {
        private const string StateName = "LogOutEventBatch";

        private readonly IKeyValueRepository<string, EventProcessingState> stateRepository;
        private readonly ICollectionCleaner<SessionDataKey> sessionDataCollection;
        private readonly ITelemetryEventService telemetryEventService;
        private readonly ITelemetryMetricService telemetryMetricService;
        private readonly IExceptionLoggerFactory exceptionLoggerFactory;

        public EventProcessingService(ICollectionCleaner<SessionDataKey> sessionDataCollection,
            IKeyValueRepository<string, EventProcessingState> stateRepository,
            ITelemetryEventService telemetryEventService, ITelemetryMetricService telemetryMetricService,
            IExceptionLoggerFactory exceptionLoggerFactory)
        {
            this.sessionDataCollection = sessionDataCollection ?? throw new ArgumentNullException(nameof(sessionDataCollection));
            this.stateRepository = stateRepository ?? throw new ArgumentNullException(nameof(stateRepository));
            this.telemetryEventService = telemetryEventService ?? throw new ArgumentNullException(nameof(telemetryEventService));
            this.telemetryMetricService = telemetryMetricService ?? throw new ArgumentNullException(nameof(telemetryMetricService));
            this.exceptionLoggerFactory = exceptionLoggerFactory ?? throw new ArgumentNullException(nameof(exceptionLoggerFactory));
            // TryAdd keeps an existing state if the repository already holds one under this name,
            // so several instances over one repository share it.
            this.stateRepository.TryAdd(StateName, new EventProcessingState());
        }

        public void Process(LogOutEventBatch batch)
        {
            try
            {
                telemetryMetricService.IncrementCounter("IDS.RealTimeEvents", "Client.Received");
                // Null Users or Tokens lists count as empty, and a key that is not cached just
                // makes TryRemove return false.
                foreach (var user in batch.Users ?? Enumerable.Empty<UserReference>())
                {
                    sessionDataCollection.TryRemove(new SessionDataKey(user));
                }

                foreach (var token in batch.Tokens ?? Enumerable.Empty<TokenReference>())
                {
                    sessionDataCollection.TryRemove(new SessionDataKey(token));
                }

                // Session removal above happens even if the state is missing, because this check
                // comes after it.
                if (!stateRepository.TryGet(StateName, out var state))
                {
                    throw new InvalidOperationException($"State for \"{StateName}\" is not initialized.");
                }

                var lastSequenceId = state.LastSequenceId;
                // Each pass hands the value returned by the previous call back in as the second
                // argument. If a call for batch 7 returns 5, the loop calls SetLastSequenceId(7,
                // 5) again, and a return of 7 or more ends the loop.
                do
                {
                    lastSequenceId = state.SetLastSequenceId(batch.SequenceId, lastSequenceId);
                }
                while (lastSequenceId < batch.SequenceId);
            }
            catch (Exception e)
            {
                // Failures, including a null batch throwing at batch.Users, are logged and counted
                // but not rethrown, so the caller never sees them.
                exceptionLoggerFactory.CreateLogger()?.LogException($"Failed to process {StateName} {batch?.SequenceId}.", e);
                telemetryEventService.AddEvent("IDS:RealTimeEvents:Client:ProcessingFailed", new("EventType", StateName), new("ExceptionType", e.GetType().Name));
            }
        }

        public void ResetState()
        {
            if (stateRepository.TryGet(StateName, out var state))
                state.ResetLastSequenceId();
        }
    }
}
