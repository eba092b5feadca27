using System.Threading;

namespace Melnotro.Sdk.Ids.Infrastructure.States
{
    /// <summary>
    /// Defines state for the present event processing execution context.
    /// </summary>
    public class EventProcessingState
    {
        #region Private Fields

        /// <summary>
        /// The last received sequence ID.
        /// </summary>
        private int lastSequenceId;

        #endregion Private Fields

        #region Public Properties

        /// <summary>
        /// Retrieves the last sequence ID.
        /// </summary>
        public int LastSequenceId => Interlocked.CompareExchange(ref lastSequenceId, 0, 0);

        #endregion Public Properties

        #region Public Functionality

        /// <summary>
        /// Sets the last sequence ID.
        /// </summary>
        /// <param name="current">The last sequence ID.</param>
        /// <param name="previous">The previous last sequence ID.</param>
        /// <returns>Returns the last sequence ID before it was set.</returns>
        public int SetLastSequenceId(int current, int previous) => Interlocked.CompareExchange(ref lastSequenceId, current, previous);

        /// <summary>
        /// Resets the last sequence ID variable.
        /// </summary>
        public void ResetLastSequenceId()
        {
            // Zero is the reset value, so callers of SetLastSequenceId must pass 0 as previous for
            // the first update after a reset.
            _ = Interlocked.Exchange(ref lastSequenceId, 0);
        }

        #endregion Public Functionality
    }
}
