// Stands in for the outside Melnotro.Core.Diagnostics package, which can't be had here.
namespace Melnotro.Core.Diagnostics.Telemetry.Services
{
    /// <summary>
    /// Records telemetry metrics.
    /// </summary>
    public interface ITelemetryMetricService
    {
        /// <summary>
        /// Adds one to a counter.
        /// </summary>
        /// <param name="category">The counter category.</param>
        /// <param name="counterName">The counter name.</param>
        void IncrementCounter(string category, string counterName);
    }
}
