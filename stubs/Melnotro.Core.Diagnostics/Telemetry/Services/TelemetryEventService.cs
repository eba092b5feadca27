// Stands in for the outside Melnotro.Core.Diagnostics package, which can't be had here.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Melnotro.Core.Diagnostics.Telemetry.Services
{
    /// <summary>
    /// Writes telemetry events with their properties to <see cref="Trace"/>.
    /// </summary>
    public class TelemetryEventService : ITelemetryEventService
    {
        private readonly bool isEnabled;

        /// <summary>
        /// Initializes a new instance of the <see cref="TelemetryEventService"/> class.
        /// </summary>
        /// <param name="isEnabled">Whether events are written.</param>
        public TelemetryEventService(bool isEnabled)
        {
            this.isEnabled = isEnabled;
        }

        /// <inheritdoc />
        public void AddEvent(string eventName, params KeyValuePair<string, object>[] properties) =>
            this.AddEvent(eventName, (IList<KeyValuePair<string, object>>)properties);

        /// <inheritdoc />
        public void AddEvent(string eventName, IList<KeyValuePair<string, object>> properties)
        {
            if (this.isEnabled)
            {
                Trace.WriteLine($"{eventName}: {string.Join(", ", properties.Select(p => $"{p.Key}={p.Value}"))}", "Telemetry");
            }
        }
    }
}
