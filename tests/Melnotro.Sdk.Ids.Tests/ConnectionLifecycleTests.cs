/*
 * Drives the event channel connection service without a network. The test class registers itself
 * as the connection builder factory, the builder and the security tokens client, so the service
 * hands its callbacks to the fields here. Tests call TryConnectAsync first, which fills those
 * fields. They then invoke the captured callbacks to simulate state changes, slow connections,
 * errors and incoming batches. Starts and disposals are counted, and the per-event-type processing
 * state is read back from the container. xUnit creates a new instance for each test, so all of
 * these fields start fresh.
 */
using Melnotro.Core.Diagnostics.Telemetry.Services;
using Melnotro.Sdk.Ids.Contracts.Models.Dto.ApiResponses;
using Melnotro.Sdk.Ids.Contracts.Models.Dto.Events;
using Melnotro.Sdk.Ids.Extensions;
using Melnotro.Sdk.Ids.Infrastructure.Builders;
using Melnotro.Sdk.Ids.Infrastructure.States;
using Melnotro.Sdk.Ids.Models.Configs;
using Melnotro.Sdk.Ids.Models.ValueObjects;
using Melnotro.Sdk.Ids.Services.Clients;
using Melnotro.Sdk.Ids.Services.EventChannels;
using Melnotro.Sdk.Ids.Services.Repositories;
using Melnotro.Sdk.Ids.Services.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Melnotro.Sdk.Ids.Tests
{
    /// <summary>
    /// Drives the connection service through a test double of the SignalR connection, the outside boundary.
    /// </summary>
    public sealed class ConnectionLifecycleTests : ISignalRConnectionBuilderFactory, ISignalRConnectionBuilder, ISecurityTokensClient, IDisposable
    {
        /// <summary>
        /// Both doubles ignore the URL, so this address only has to be well formed.
        /// </summary>
        private const string IdsUrl = "http://localhost:1/";
        private readonly RecordingTelemetry telemetry = new();
        private readonly ServiceProvider provider;
        private readonly IEventChannelConnectionService service;
        /// <summary>
        /// Swapped per test to make key retrieval throw, return no keys or return one key. "key-1"
        /// is the token that CreateConnection expects.
        /// </summary>
        private Func<EventSecurityKeysResponse> keys = () => new EventSecurityKeysResponse { Keys = new[] { "key-1" } };
        /// <summary>
        /// This field and the three callback fields below stay null until TryConnectAsync has
        /// registered them with the builder.
        /// </summary>
        private Action<LogOutEventBatch> processor;
        private Action<string> slowConnection;
        private Action<string, Exception> error;
        private Action<string, string, string> stateChange;
        private int connectionsStarted;
        private int connectionsDisposed;

        public ConnectionLifecycleTests()
        {
            // These registrations come after AddIdsEvents, so GetRequiredService resolves to them:
            // for a single service the container uses the last registration.
            this.provider = new ServiceCollection()
                .AddIdsEvents(new EventChannelUsageConfig { IsEnabled = true }, new KeyValueRepository<SessionDataKey, string>())
                .AddSingleton<ITelemetryEventService>(this.telemetry)
                .AddSingleton<ISignalRConnectionBuilderFactory>(this)
                .AddSingleton<ISecurityTokensClient>(this)
                .BuildServiceProvider();
            this.service = this.provider.GetRequiredService<IEventChannelConnectionService>();
        }

        [Fact]
        public async Task ConnectionEventsBecomeTelemetry()
        {
            Assert.True(await this.service.TryConnectAsync(IdsUrl, "session"));

            // Each callback is raised once. The asserts check that each one became a single
            // telemetry event of the matching name with its arguments as properties.
            this.stateChange("client-1", "Connecting", "Connected");
            this.slowConnection("client-1");
            this.error("client-1", new TimeoutException());

            var stateChanged = this.telemetry.Single("StateChanged");
            Assert.Equal(new object[] { "Connecting", "Connected", "client-1" }, new[] { stateChanged["OldState"], stateChanged["CurrentState"], stateChanged["ClientId"] });
            Assert.Equal("client-1", this.telemetry.Single("ConnectionSlow")["ClientId"]);
            var error = this.telemetry.Single("ErrorReceived");
            Assert.Equal(new object[] { nameof(TimeoutException), "client-1" }, new[] { error["ExceptionType"], error["ClientId"] });
            // Every recorded event carries a ConnectionType that begins with "LogOutEventBatch-".
            Assert.All(this.telemetry.Events, e => Assert.StartsWith("LogOutEventBatch-", (string)e.Properties["ConnectionType"]));
        }

        [Fact]
        public async Task ReconnectingResetsTheStateAndDisconnectedFreesTheSlot()
        {
            Assert.True(await this.service.TryConnectAsync(IdsUrl, "session"));
            // Sequence id 5 from this batch becomes the stored last sequence id.
            this.processor(new LogOutEventBatch { SequenceId = 5 });
            Assert.Equal(5, this.LastSequenceId());

            // Moving to Reconnecting resets the stored sequence id to 0.
            this.stateChange("client-1", "Connected", "Reconnecting");
            Assert.Equal(0, this.LastSequenceId());
            this.processor(new LogOutEventBatch { SequenceId = 7 });
            // The first connection still holds the single slot while it reconnects, so a second
            // connect is refused.
            Assert.False(await this.service.TryConnectAsync(IdsUrl, "session"));

            // Disconnected disposes the connection once, leaves the sequence id at 0 and frees the
            // slot, so the next connect starts a second connection.
            this.stateChange("client-1", "Reconnecting", "Disconnected");
            Assert.Equal(1, this.connectionsDisposed);
            Assert.Equal(0, this.LastSequenceId());
            Assert.True(await this.service.TryConnectAsync(IdsUrl, "session"));
            Assert.Equal(2, this.connectionsStarted);
        }

        [Fact]
        public async Task KeyRetrievalFailuresFreeTheSlot()
        {
            this.keys = () => throw new HttpRequestException("IDS down");
            // The HttpRequestException reaches the caller and is also recorded as
            // KeyRetrievalFailed telemetry.
            await Assert.ThrowsAsync<HttpRequestException>(() => this.service.TryConnectAsync(IdsUrl, "session"));
            Assert.Equal(nameof(HttpRequestException), this.telemetry.Single("KeyRetrievalFailed")["ExceptionType"]);

            this.keys = () => new EventSecurityKeysResponse { Keys = Array.Empty<string>() };
            // An empty key list returns false instead of throwing. It adds a second
            // KeyRetrievalFailed event, matched here by the end of the name.
            Assert.False(await this.service.TryConnectAsync(IdsUrl, "session"));
            Assert.Equal(2, this.telemetry.Events.Count(e => e.Name.EndsWith("KeyRetrievalFailed")));

            this.keys = () => new EventSecurityKeysResponse { Keys = new[] { "key-1" } };
            Assert.True(await this.service.TryConnectAsync(IdsUrl, "session"));
            // Only this connect started a connection, which shows that neither failure started one
            // or kept the slot.
            Assert.Equal(1, this.connectionsStarted);
        }

        public void Dispose() => this.provider.Dispose();

        ISignalRConnectionBuilder ISignalRConnectionBuilderFactory.Create() => this;

        Task<EventSecurityKeysResponse> ISecurityTokensClient.GetSecurityTokenAsync(Uri baseUri, string sessionId, CancellationToken cancellation) =>
            Task.FromResult(this.keys());

        /// <summary>
        /// Checks that the first key returned by the tokens client is used as the auth token. No
        /// real connection is made.
        /// </summary>
        void ISignalRConnectionBuilder.CreateConnection(string endpointUrl, string authToken) => Assert.Equal("key-1", authToken);

        /// <summary>
        /// The cast goes through object because a generic Action&lt;TEventContract&gt; can't be
        /// converted directly. It would throw InvalidCastException if a processor for another
        /// contract were registered.
        /// </summary>
        void ISignalRConnectionBuilder.AddProcessor<TEventContract>(string channel, string method, Action<TEventContract> processor) =>
            this.processor = (Action<LogOutEventBatch>)(object)processor;

        void ISignalRConnectionBuilder.AddSlowConnectionNotification(Action<string> action) => this.slowConnection = action;

        void ISignalRConnectionBuilder.AddErrorNotification(Action<string, Exception> action) => this.error = action;

        void ISignalRConnectionBuilder.AddStateChangeNotification(Action<string, string, string> action) => this.stateChange = action;

        Task<IDisposable> ISignalRConnectionBuilder.StartAndRetrieveAsync()
        {
            this.connectionsStarted++;
            return Task.FromResult<IDisposable>(new Connection(this));
        }

        /// <summary>
        /// Reads the processing state that the service keeps under the event type name.
        /// </summary>
        private int LastSequenceId()
        {
            this.provider.GetRequiredService<IKeyValueRepository<string, EventProcessingState>>().TryGet("LogOutEventBatch", out var state);
            return state.LastSequenceId;
        }

        /// <summary>
        /// The handle returned by StartAndRetrieveAsync; disposing it is how the tests see the
        /// service close a connection.
        /// </summary>
        private sealed class Connection : IDisposable
        {
            private readonly ConnectionLifecycleTests owner;

            public Connection(ConnectionLifecycleTests owner) => this.owner = owner;

            public void Dispose() => this.owner.connectionsDisposed++;
        }
    }
}
