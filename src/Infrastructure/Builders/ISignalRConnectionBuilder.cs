using System;
using System.Threading.Tasks;

namespace Melnotro.Sdk.Ids.Infrastructure.Builders
{
    /// <summary>
	/// Provides functionality for building a connection for SignalR endpoints.
	/// </summary>
	public interface ISignalRConnectionBuilder
    {
        /// <summary>
        /// Creates a new connection to a SignalR server.
        /// </summary>
        /// <param name="endpointUrl">The SignalR server endpoint URL.</param>
        /// <param name="authToken">The session authentication token.</param>
        void CreateConnection(string endpointUrl, string authToken);

        /// <summary>
        /// Adds a processor to the SignalR connection builder instance.
        /// </summary>
        /// <param name="channel">The channel name for the connection to process.</param>
        /// <param name="method">The method name to process.</param>
        /// <param name="processor">The processor handling the event.</param>
        /// <typeparam name="TEventContract">The event type.</typeparam>
        void AddProcessor<TEventContract>(string channel, string method, Action<TEventContract> processor);

        /// <summary>
        /// Adds a notification hook for when the connection is slow.
        /// </summary>
        /// <param name="action">The callback to provide the notification to.</param>
        void AddSlowConnectionNotification(Action<string> action);

        /// <summary>
        /// Adds a notification hook for when the connection has an error.
        /// </summary>
        /// <param name="action">The callback to provide the notification to.</param>
        void AddErrorNotification(Action<string, Exception> action);

        /// <summary>
        /// Adds a notification hook for on connection state change.
        /// </summary>
        /// <param name="action">The callback to provide the notification to.</param>
        void AddStateChangeNotification(Action<string, string, string> action);

        /// <summary>
        /// Attempts to build the underlying SignalR connection and creates a scoped disposable container holding all constructed
        /// event handling objects.
        /// </summary>
        /// <returns>The scoped disposable container holding all inner built objects.</returns>
        Task<IDisposable> StartAndRetrieveAsync();
    }
}
