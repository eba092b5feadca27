// Stands in for the outside Melnotro.Core.Diagnostics package, which can't be had here.
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Melnotro.Core.Diagnostics.Telemetry.Services
{
    /// <summary>
    /// Keeps running counts and writes each to <see cref="Trace"/>.
    /// </summary>
    public class TelemetryMetricService : ITelemetryMetricService
    {
        private readonly ConcurrentDictionary<string, long> counters = new();
        private readonly bool isEnabled;

        /// <summary>
        /// Initializes a new instance of the <see cref="TelemetryMetricService"/> class.
        /// </summary>
        /// <param name="isEnabled">Whether counters are kept.</param>
        public TelemetryMetricService(bool isEnabled)
        {
            this.isEnabled = isEnabled;
        }

        /// <inheritdoc />
        public void IncrementCounter(string category, string counterName)
        {
            if (this.isEnabled)
            {
                var name = $"{category}/{counterName}";
                Trace.WriteLine($"{name}={this.counters.AddOrUpdate(name, 1, (_, count) => count + 1)}", "Telemetry");
            }
        }
    }
}
