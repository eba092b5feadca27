/*
 * Opens at most one real-time SignalR connection per resolved service host and routes its log-out
 * batches to event processing. A connect call first derives a connection name from the host's
 * first DNS address. It then reserves that name in the connection repository with an empty
 * disposable scope and gets an auth token, either fetched from the security tokens endpoint or
 * passed in directly. Finally it starts the connection and places it in the scope. Any failure
 * after the reservation removes the name so a later call can try again, and state change callbacks
 * drop the entry on disconnect and reset the sequence state on reconnect or disconnect.
 */
using Melnotro.Core.Diagnostics.ExceptionHandling.Services.Logging;
using Melnotro.Core.Diagnostics.Telemetry.Services;
using Melnotro.Sdk.Ids.Contracts.Models.Dto.Events;
using Melnotro.Sdk.Ids.Contracts.Services.EventChannels;
using Melnotro.Sdk.Ids.Infrastructure.Scope;
using Melnotro.Sdk.Ids.Services.Clients;
using Melnotro.Sdk.Ids.Services.Processing;
using Melnotro.Sdk.Ids.Services.Repositories;
using Melnotro.Sdk.Ids.Services.SignalR;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Melnotro.Sdk.Ids.Services.EventChannels
{
    public sealed class EventChannelConnectionService : IEventChannelConnectionService
    {
        /// <summary>
        /// Shared by every connection name, so names differ only by the resolved address or URL
        /// that follows it.
        /// </summary>
        private const string ConnectionNamePrefix = "LogOutEventBatch";

        private readonly ISignalRConnectionBuilderFactory connectionBuilderFactory;
        private readonly IEventProcessingService eventProcessingService;
        private readonly IEventChannelToggleService eventChannelToggleService;
        /// <summary>
        /// Maps a connection name to the scope holding the started connection, and an entry here is
        /// what blocks a second connection under the same name.
        /// </summary>
        private readonly IKeyValueRepository<string, IDisposable> connectionRepository;
        private readonly ITelemetryEventService telemetryEventService;
        private readonly IExceptionLoggerFactory exceptionLoggerFactory;
        private readonly ISecurityTokensClient securityTokensClient;

        public EventChannelConnectionService(ISignalRConnectionBuilderFactory connectionBuilderFactory,
            IEventProcessingService eventProcessingService, IEventChannelToggleService eventChannelToggleService,
            IKeyValueRepository<string, IDisposable> connectionRepository,
            ITelemetryEventService telemetryEventService, IExceptionLoggerFactory exceptionLoggerFactory,
            ISecurityTokensClient securityTokensClient)
        {
            this.connectionBuilderFactory = connectionBuilderFactory ?? throw new ArgumentNullException(nameof(connectionBuilderFactory));
            this.eventProcessingService = eventProcessingService ?? throw new ArgumentNullException(nameof(eventProcessingService));
            this.eventChannelToggleService = eventChannelToggleService ?? throw new ArgumentNullException(nameof(eventChannelToggleService));
            this.connectionRepository = connectionRepository ?? throw new ArgumentNullException(nameof(connectionRepository));
            this.telemetryEventService = telemetryEventService ?? throw new ArgumentNullException(nameof(telemetryEventService));
            this.exceptionLoggerFactory = exceptionLoggerFactory ?? throw new ArgumentNullException(nameof(exceptionLoggerFactory));
            this.securityTokensClient = securityTokensClient ?? throw new ArgumentNullException(nameof(securityTokensClient));
        }

        /// <summary>
        /// Returns false without connecting when the channel is switched off, the name is already
        /// reserved, or no key comes back. Failures from key retrieval or from connection start are
        /// rethrown.
        /// </summary>
        public async Task<bool> TryConnectAsync(string baseServiceUrl, string sessionId)
        {
            var connectionName = await GetConnectionNameAsync(baseServiceUrl).ConfigureAwait(false);

            var connectionSlot = TryReserveConnectionSlot(connectionName);
            if (connectionSlot is null) return false;

            string key;
            try
            {
                // The key request goes to the base URL with its query and fragment dropped.
                var securityTokens = await securityTokensClient.GetSecurityTokenAsync(new Uri(new Uri(baseServiceUrl).GetLeftPart(UriPartial.Path)), sessionId).ConfigureAwait(false);
                // Only the first key is used as the connection's auth token, and a null response,
                // null Keys or empty Keys all lead to the failure branch.
                key = securityTokens?.Keys?.FirstOrDefault();
                if (key is null)
                {
                    telemetryEventService.AddEvent("IDS:RealTimeEvents:Client:KeyRetrievalFailed", new KeyValuePair<string, object>("ConnectionType", connectionName));
                    // Freeing the reserved name here lets a later call retry for the same host.
                    connectionRepository.TryRemove(connectionName);
                    return false;
                }
            }
            catch (Exception e)
            {
                exceptionLoggerFactory.CreateLogger()?.LogException($"Could not get auth keys for a connection to {baseServiceUrl} event channel.", e);
                telemetryEventService.AddEvent("IDS:RealTimeEvents:Client:KeyRetrievalFailed", new("ConnectionType", connectionName), new("ExceptionType", e.GetType().Name));
                connectionRepository.TryRemove(connectionName);
                throw;
            }

            await CreateIdsConnectionAsync(connectionName, connectionSlot, baseServiceUrl, key).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Follows the same flow as TryConnectAsync, but the caller supplies the auth token, so no
        /// key request is made.
        /// </summary>
        public async Task<bool> TryConnectByKeyAsync(string baseServiceUrl, string authToken)
        {
            var connectionName = await GetConnectionNameAsync(baseServiceUrl).ConfigureAwait(false);

            var connectionSlot = TryReserveConnectionSlot(connectionName);
            if (connectionSlot is null) return false;

            await CreateIdsConnectionAsync(connectionName, connectionSlot, baseServiceUrl, authToken).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Never throws. A resolution failure is logged and the raw URL text is used in the name
        /// instead of the host's address.
        /// </summary>
        private async Task<string> GetConnectionNameAsync(string baseServiceUrl)
        {
            try
            {
                var hostName = new Uri(baseServiceUrl).DnsSafeHost;
                var addresses = await Dns.GetHostAddressesAsync(hostName).ConfigureAwait(false);
                if (!addresses.Any()) throw new InvalidOperationException($"Host name \"{hostName}\" could not be resolved.");
                // When a host resolves to several addresses only the first one counts, so URLs
                // whose hosts resolve to the same first address share one name and thus one
                // connection.
                return $"{ConnectionNamePrefix}-{addresses[0]}";
            }
            catch (Exception e)
            {
                exceptionLoggerFactory.CreateLogger()?.LogException($"Could not resolve {baseServiceUrl} for event channel connection identification.", e);
                return $"{ConnectionNamePrefix}-{baseServiceUrl}";
            }
        }

        /// <summary>
        /// Returns null when log-out sync is off or when the name is already in the repository.
        /// TryAdd is atomic on the ConcurrentDictionary-based repositories shown, so when two
        /// callers race for one name only one of them gets a slot.
        /// </summary>
        private MultiDisposableScope TryReserveConnectionSlot(string connectionName)
        {
            if (!eventChannelToggleService.IsLogOutSyncEnabled()) return null;
                    
            // The scope is registered before any connection exists, so the name stays taken for
            // the whole connect attempt.
            var connectionSlot = new MultiDisposableScope(exceptionLoggerFactory.CreateLogger());
            if (!connectionRepository.TryAdd(connectionName, connectionSlot)) return null;
            
            return connectionSlot;
        }

        private async Task CreateIdsConnectionAsync(string connectionName, MultiDisposableScope connectionSlot,
            string baseServiceUrl, string authToken = null)
        {
            try
            {
                // The query and fragment are dropped before the SignalR path is appended.
                baseServiceUrl = new Uri(baseServiceUrl).GetLeftPart(UriPartial.Path);
                var connectionUrl = baseServiceUrl + "/signalr";
                var connectionBuilder = connectionBuilderFactory.Create();
                connectionBuilder.CreateConnection(connectionUrl, authToken);
                // Incoming batches registered under "LogOut" and "Notify" go to
                // eventProcessingService.Process.
                connectionBuilder.AddProcessor<LogOutEventBatch>("LogOut", "Notify", eventProcessingService.Process);
                // Each callback captures connectionName, so its telemetry and cleanup refer to
                // this connection's repository entry.
                connectionBuilder.AddSlowConnectionNotification(connectionId =>
                    {
                        ProcessSlowConnectionEvent(connectionName, connectionId);
                    });
                connectionBuilder.AddErrorNotification((connectionId, exception) =>
                    {
                        ProcessChannelErrorEvent(connectionName, connectionId, exception);
                    });
                connectionBuilder.AddStateChangeNotification((connectionId, oldState, currentState) =>
                    {
                        ProcessStateChangeEvent(connectionName, connectionId, oldState, currentState);
                    });
                // The started connection is stored in the reserved scope, which is the object kept
                // under connectionName.
                connectionSlot.Add(await connectionBuilder.StartAndRetrieveAsync().ConfigureAwait(false));
            }
            catch (Exception e)
            {
                exceptionLoggerFactory.CreateLogger()?.LogException($"Could not establish a connection to {baseServiceUrl} event channel.", e);
                telemetryEventService.AddEvent("IDS:RealTimeEvents:Client:ConnectFailed", new("ConnectionType", connectionName), new("ExceptionType", e.GetType().Name));
                // On any start failure the reservation is removed before rethrowing, so the name
                // can be reserved again.
                connectionRepository.TryRemove(connectionName);
                throw;
            }
        }

        private void ProcessSlowConnectionEvent(string connectionName, string connectionId)
        {
                    SendConnectionEventTelemetry(connectionName, "IDS:RealTimeEvents:Client:ConnectionSlow", connectionId);
        }

        private void ProcessChannelErrorEvent(string connectionName, string connectionId, Exception exception) =>
            SendConnectionEventTelemetry(connectionName, "IDS:RealTimeEvents:Client:ErrorReceived", connectionId,
                new KeyValuePair<string, object>("ExceptionType", exception.GetType().Name));

        /// <summary>
        /// Reconnecting only resets the sequence state, while Disconnected also disposes and
        /// removes the repository entry, which frees the name for a new connect call. State names
        /// are compared case-insensitively, and every change, including these two, is reported to
        /// telemetry.
        /// </summary>
        private void ProcessStateChangeEvent(string connectionName, string connectionId, string oldState, string currentState)
        {
                    if (currentState.Equals("Reconnecting", StringComparison.OrdinalIgnoreCase)) eventProcessingService.ResetState();

                    if (currentState.Equals("Disconnected", StringComparison.OrdinalIgnoreCase))
                    {
                        if (connectionRepository.TryGet(connectionName, out var connection)) connection.Dispose();
                        connectionRepository.TryRemove(connectionName);
                        eventProcessingService.ResetState();
                    }

                    SendConnectionEventTelemetry(connectionName, "IDS:RealTimeEvents:Client:StateChanged", connectionId,
                        new("OldState", oldState), new("CurrentState", currentState));
        }

        /// <summary>
        /// Caller-supplied properties come first in the list, followed by ConnectionType and
        /// ClientId.
        /// </summary>
        private void SendConnectionEventTelemetry(string connectionName, string eventName, string connectionId, params KeyValuePair<string, object>[] args)
        {
            List<KeyValuePair<string, object>> list=new List<KeyValuePair<string, object>>(args);
            list.Add(new("ConnectionType", connectionName));
            list.Add(new("ClientId", connectionId));
            telemetryEventService.AddEvent(eventName, list);
        }
    }
}
