using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Melnotro.Core.Diagnostics.ExceptionHandling.Services.Logging;
using Melnotro.Core.Diagnostics.Telemetry.Services;
using Melnotro.Sdk.Ids.Contracts.Models.Dto.Events;
using Xunit;

// The tests share process-wide state (environment variables, the global logger factory, the
// static event channel wrapper), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melnotro.Sdk.Ids.Tests
{
    /// <summary>
    /// Starts the IDS stand-in from stubs/IdsServer as a child process on loopback ports.
    /// </summary>
    public sealed class IdsServerFixture : IDisposable
    {
        private readonly Process server;

        public IdsServerFixture()
        {
            // The IDS lives under a tenant path, as it may in a real deployment.
            var (httpPort, httpsPort) = (FreePort(), FreePort());
            // The trailing slash makes relative paths such as api/tokens resolve beneath /ids/ and
            // not replace its last segment.
            this.HttpUrl = new Uri($"http://localhost:{httpPort}/ids/");
            // The HTTPS address is the issuer the tests expect in minted tokens.
            this.Issuer = $"https://localhost:{httpsPort}/ids/";
            var start = new ProcessStartInfo(
                "dotnet", $"IdsServer.dll --PathBase /ids --urls \"http://localhost:{httpPort};https://localhost:{httpsPort}\"")
            {
                WorkingDirectory = AppContext.BaseDirectory
            };
            // A double underscore maps to a configuration section separator, so this limits the
            // child's default logging to warnings and above.
            start.Environment["Logging__LogLevel__Default"] = "Warning";
            this.server = Process.Start(start);
            // Until the server listens, .Result throws an AggregateException, which Eventually
            // swallows before retrying.
            Assert.True(Eventually(() => this.Http.GetAsync(new Uri(this.HttpUrl, "api/clientconfig")).Result.IsSuccessStatusCode, 30));
        }

        public HttpClient Http { get; } = new HttpClient();

        public Uri HttpUrl { get; }

        public string Issuer { get; }

        public async Task<string> TokenAsync(string sub, string sid = null, int lifetime = 3600)
        {
            // A null sid is rendered as an empty value by the interpolation.
            var response = await this.Http.PostAsync(new Uri(this.HttpUrl, $"api/tokens?sub={sub}&sid={sid}&lifetime={lifetime}"), null);
            return await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        }

        public async Task<int> LogOutAsync(LogOutEventBatch batch)
        {
            var response = await this.Http.PostAsJsonAsync(new Uri(this.HttpUrl, "api/logout"), batch);
            return await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<int>();
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, and WaitForExit blocks until it has exited.
            this.server.Kill(true);
            this.server.WaitForExit();
        }

        /// <summary>
        /// Polls a condition until it holds, for at most the given seconds.
        /// </summary>
        public static bool Eventually(Func<bool> condition, int seconds = 10)
        {
            // The condition is checked every 100 ms, and the sleep runs after each failed check
            // until the time is up.
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < seconds; Thread.Sleep(100))
            {
                // Only AggregateException is swallowed, as thrown by .Result on a faulted task;
                // any other exception ends the poll.
                try
                {
                    if (condition()) return true;
                }
                catch (AggregateException)
                {
                }
            }

            return false;
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the operating system pick a free port, which is read back and
            // released before returning.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// Binds the fixture to the collection name that JwtValidationTests joins.
    /// </summary>
    [CollectionDefinition(nameof(IdsServerFixture))]
    public class IdsServerCollection : ICollectionFixture<IdsServerFixture>
    {
    }

    /// <summary>
    /// Records telemetry events, each with its properties.
    /// </summary>
    public sealed class RecordingTelemetry : ITelemetryEventService
    {
        /// <summary>
        /// Each event's properties are copied into a new dictionary when recorded.
        /// </summary>
        public ConcurrentQueue<(string Name, Dictionary<string, object> Properties)> Events { get; } = new();

        /// <summary>
        /// The params overload forwards to the list overload, so both record the same way.
        /// </summary>
        public void AddEvent(string eventName, params KeyValuePair<string, object>[] properties) =>
            this.AddEvent(eventName, (IList<KeyValuePair<string, object>>)properties);

        public void AddEvent(string eventName, IList<KeyValuePair<string, object>> properties) =>
            this.Events.Enqueue((eventName, properties.ToDictionary(p => p.Key, p => p.Value)));

        /// <summary>
        /// Prefixes the short name with the real-time client event namespace and asserts that
        /// exactly one matching event exists.
        /// </summary>
        public Dictionary<string, object> Single(string eventName) =>
            Assert.Single(this.Events, e => e.Name == $"IDS:RealTimeEvents:Client:{eventName}").Properties;
    }

    /// <summary>
    /// Records logged exceptions.
    /// </summary>
    public sealed class RecordingLoggerFactory : IExceptionLoggerFactory, IExceptionLogger
    {
        public ConcurrentQueue<(string Message, Exception Exception)> Logged { get; } = new();

        /// <summary>
        /// The factory hands out itself, so every logger writes to the same queue.
        /// </summary>
        public IExceptionLogger CreateLogger() => this;

        public void LogException(string message, Exception exception) => this.Logged.Enqueue((message, exception));
    }
}
