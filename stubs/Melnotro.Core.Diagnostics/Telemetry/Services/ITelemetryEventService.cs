// Stands in for the outside Melnotro.Core.Diagnostics package, which can't be had here.
using System.Collections.Generic;

namespace Melnotro.Core.Diagnostics.Telemetry.Services
{
    /// <summary>
    /// Records telemetry events.
    /// </summary>
    public interface ITelemetryEventService
    {
        /// <summary>
        /// Records an event.
        /// </summary>
        /// <param name="eventName">The event name.</param>
        /// <param name="properties">The event properties.</param>
        void AddEvent(string eventName, params KeyValuePair<string, object>[] properties);

        /// <summary>
        /// Records an event.
        /// </summary>
        /// <param name="eventName">The event name.</param>
        /// <param name="properties">The event properties.</param>
        void AddEvent(string eventName, IList<KeyValuePair<string, object>> properties);
    }
}
