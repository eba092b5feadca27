using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Melnotro.Sdk.Ids.Infrastructure.Scope;
using Microsoft.AspNet.SignalR.Client;

namespace Melnotro.Sdk.Ids.Infrastructure.Builders
{
    /// <summary>
    /// Builds a connection for SignalR endpoints.
    /// </summary>
    public class SignalRConnectionBuilder : ISignalRConnectionBuilder
    {
        #region Private Fields

        /// <summary>
        /// The current collection of subscriptions to the endpoint.
        /// </summary>
        private readonly List<IDisposable> subscriptions = new();

        /// <summary>
        /// The hub connection.
        /// </summary>
        private HubConnection hubConnection;

        /// <summary>
        /// The slow connection handler.
        /// </summary>
        private Action slowConnectionHandler;

        /// <summary>
        /// The state change handler.
        /// </summary>
        private Action<StateChange> stateChangeHandler;

        /// <summary>
        /// The error handler.
        /// </summary>
        private Action<Exception> errorHandler;

        #endregion Private Fields

        #region Public Functionality

        /// <inheritdoc cref="ISignalRConnectionBuilder.CreateConnection" />
        public void CreateConnection(
            string endpointUrl,
            string authToken)
        {
            // One builder builds one connection; callers get a fresh builder per connection from
            // the factory.
            if (hubConnection is not null)
            {
                throw new InvalidOperationException("This instance is already building a connection.");
            }

            if (string.IsNullOrEmpty(authToken))
            {
                throw new ArgumentException("A valid authentication token must be provided.");
            }

            hubConnection = new HubConnection(endpointUrl);
            // The token travels in a request header on every SignalR request rather than in the
            // query string.
            hubConnection.Headers["AFSAuthToken"] = authToken;
        }

        /// <inheritdoc cref="ISignalRConnectionBuilder.AddProcessor{TEventContract}" />
        public void AddProcessor<TEventContract>(string channel, string method, Action<TEventContract> processor)
        {
            ValidateInitialized();

            // The returned subscription is kept so the scope from StartAndRetrieveAsync can detach
            // the handler on dispose.
            subscriptions.Add(
                hubConnection
                    .CreateHubProxy(channel)
                    .On(method, processor));
        }

        /// <inheritdoc cref="ISignalRConnectionBuilder.AddSlowConnectionNotification" />
        public void AddSlowConnectionNotification(Action<string> action)
        {
            ValidateInitialized();
            // Each notification kind allows a single handler, because only one delegate field is
            // kept to unsubscribe later.
            ValidateHandler(slowConnectionHandler, nameof(hubConnection.ConnectionSlow));

            // ConnectionId is read when the event fires, not when the handler is added, because it
            // is only assigned once the connection starts.
            slowConnectionHandler = () => action(hubConnection.ConnectionId);
            hubConnection.ConnectionSlow += slowConnectionHandler;
        }

        /// <inheritdoc cref="ISignalRConnectionBuilder.AddErrorNotification" />
        public void AddErrorNotification(Action<string, Exception> action)
        {
            ValidateInitialized();
            ValidateHandler(errorHandler, nameof(hubConnection.Error));

            errorHandler = exception => action(hubConnection.ConnectionId, exception);
            hubConnection.Error += errorHandler;
        }

        /// <inheritdoc cref="ISignalRConnectionBuilder.AddStateChangeNotification" />
        public void AddStateChangeNotification(Action<string, string, string> action)
        {
            ValidateInitialized();
            ValidateHandler(stateChangeHandler, nameof(hubConnection.StateChanged));

            stateChangeHandler = state => action(hubConnection.ConnectionId, state.OldState.ToString(), state.NewState.ToString());
            hubConnection.StateChanged += stateChangeHandler;
        }

        /// <inheritdoc cref="ISignalRConnectionBuilder.StartAndRetrieveAsync" />
        public async Task<IDisposable> StartAndRetrieveAsync()
        {
            ValidateInitialized();

            // Processors must be added before this call; subscriptions added afterwards are not
            // captured by the scope built below.
            await hubConnection.Start().ConfigureAwait(false);

            // If Start throws, no scope is returned and the connection and subscriptions are left
            // for the caller to dispose.
            var scope = new MultiDisposableScope(subscriptions);

            // Add connection.
            scope.Add(hubConnection);

            // Unsubscribes the notification handlers first, since the callback runs before the bag
            // contents, including the connection, are disposed.
            scope.Add(
                () =>
                {
                    if (slowConnectionHandler is not null)
                    {
                        hubConnection.ConnectionSlow -= slowConnectionHandler;
                    }

                    if (errorHandler is not null)
                    {
                        hubConnection.Error -= errorHandler;
                    }

                    if (stateChangeHandler is not null)
                    {
                        hubConnection.StateChanged -= stateChangeHandler;
                    }
                });

            // Return the handle.
            return scope;
        }

        /// <summary>
        /// Validates the initialized state of the instance.
        /// </summary>
        /// <exception cref="InvalidOperationException">Thrown if the hub connection has not been initialized.</exception>
        private void ValidateInitialized()
        {
            if (hubConnection is null)
            {
                throw new InvalidOperationException("A connection must be created first.");
            }
        }

        /// <summary>
        /// Validates a handler has not been initialized.
        /// </summary>
        /// <param name="handler">The handler to check.</param>
        /// <param name="name">The name of the handler.</param>
        /// <exception cref="InvalidOperationException">Thrown if the handler has already been initialized.</exception>
        private void ValidateHandler(object handler, string name)
        {
            if (handler is not null)
            {
                throw new InvalidOperationException($"\"{name}\" handler is already specified.");
            }
        }

        #endregion Public Functionality
    }
}
