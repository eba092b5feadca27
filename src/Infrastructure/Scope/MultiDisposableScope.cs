using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Melnotro.Core.Diagnostics.ExceptionHandling.Services.Logging;

namespace Melnotro.Sdk.Ids.Infrastructure.Scope
{
    /// <summary>
    /// Linked lifetime resource collection manager. Allows availability of their resources along the lifetime of the declaring
    /// instance.
    /// </summary>
    public sealed class MultiDisposableScope : IDisposable
    {
        #region Private Fields

        /// <summary>
        /// Collection of linked resource lifetimes.
        /// </summary>
        private readonly ConcurrentBag<IDisposable> disposables;

        /// <summary>
        /// The exception logger.
        /// </summary>
        private readonly IExceptionLogger logger;

        /// <summary>
        /// Indicates whether this instance is disposed.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Optional disposal action.
        /// </summary>
        private Action onDispose;

        #endregion Private Fields

        #region Public Constructors

        /// <inheritdoc />
        public MultiDisposableScope(IExceptionLogger logger = default) : this(Array.Empty<IDisposable>(), logger)
        {
        }

        /// <inheritdoc />
        public MultiDisposableScope(IEnumerable<IDisposable> disposables, IExceptionLogger logger = default)
        {
            // The bag snapshots the sequence at construction; later changes to the source list are
            // not seen. A null sequence fails fast instead of at disposal.
            this.disposables = new ConcurrentBag<IDisposable>(disposables ?? throw new ArgumentNullException(nameof(disposables)));
            this.logger = logger;
        }

        #endregion Public Constructors

        #region Public Functionality

        /// <summary>
        /// Adds disposable resources to be managed under this object.
        /// </summary>
        /// <param name="disposableParams">The disposable resources.</param>
        public void Add(params IDisposable[] disposableParams)
        {
            // Null entries are accepted; Dispose skips them.
            foreach (var disposable in disposableParams) disposables.Add(disposable);
        }

        /// <summary>
        /// Adds a callback fired if the disposal event is fired.
        /// </summary>
        /// <param name="onDisposeAction">The callback to fire.</param>
        public void Add(Action onDisposeAction)
        {
            // Replaces, not chains, any earlier callback: only the last action given is invoked.
            onDispose = onDisposeAction;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // The flag is not synchronized, so two threads disposing at once may both pass this
            // check; the bag's TryTake still hands each resource to only one of them.
            if (isDisposed) return;

            isDisposed = true;

            // If the callback or a Dispose throws, the error is only logged, never rethrown, and
            // the remaining resources are still disposed.
            try
            {
                // The callback runs before the resources are disposed so it can still detach
                // handlers from a live connection.
                onDispose?.Invoke();
            }
            catch (Exception e)
            {
                logger?.LogException("Could not dispose linked lifetime resources.", e);
            }

            while (disposables.TryTake(out var disposable))
            {
                try
                {
                    disposable?.Dispose();
                }
                catch (Exception e)
                {
                    logger?.LogException("Could not dispose linked lifetime resources.", e);
                }
            }
        }

        #endregion Public Functionality
    }
}
