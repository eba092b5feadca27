/*
 * Holds the single switch that turns event channel usage on or off.
 */
using Melnotro.Sdk.Ids.Contracts.Models.Configs;

namespace Melnotro.Sdk.Ids.Models.Configs
{
    public class EventChannelUsageConfig : IEventChannelUsageConfig
    {
        public bool IsEnabled { get; set; }
    }
}
