using Melnotro.Sdk.Ids.Contracts.Models.Dto.Events;

namespace Melnotro.Sdk.Ids.Services.Processing
{
    /// <summary>
    /// Defines functionality for processing events received from the IDS service.
    /// </summary>
    public interface IEventProcessingService
    {
        /// <summary>
        /// Processes a batch of events. This method not only filters, but also garbage-collects data.
        /// </summary>
        /// <param name="batch">The batch to process.</param>
        void Process(LogOutEventBatch batch);

        /// <summary>
        /// Resets the event state.
        /// </summary>
        void ResetState();
    }
}
