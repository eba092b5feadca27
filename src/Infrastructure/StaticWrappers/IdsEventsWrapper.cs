using System;
using System.Threading.Tasks;
using Melnotro.Core.Diagnostics.ExceptionHandling.Infrastructure;
using Melnotro.Sdk.Ids.Contracts.Models.Configs;
using Melnotro.Sdk.Ids.Extensions;
using Melnotro.Sdk.Ids.Models.Configs;
using Melnotro.Sdk.Ids.Models.ValueObjects;
using Melnotro.Sdk.Ids.Services.EventChannels;
using Melnotro.Sdk.Ids.Services.Repositories;
using Microsoft.Extensions.DependencyInjection;

namespace Melnotro.Sdk.Ids.Infrastructure.StaticWrappers
{
    /// <summary>
    /// Used when no dependency injection may not be used - i.e. static constructors.
    /// </summary>
    public class IdsEventsWrapper
    {
        #region Private Variables

        /// <summary>
        /// Synchronization lock for internal initialization procedures.
        /// </summary>
        private static readonly object initSync = new();

        /// <summary>
        /// The DI service provider.
        /// </summary>
        private static IServiceProvider provider;

        #endregion Private Variables

        #region Public Functionality

        /// <summary>
        /// Initializes the static IDS events channel from a non-dependency driven environment.
        /// </summary>
        /// <param name="identityServiceUri">The base IDS service location URI.</param>
        /// <param name="sessionFactory">
        /// A delegate accepting no arguments that returns the session ID for the present process environment. It is not guaranteed
        /// that this value is available when the initialization occurs.
        /// </param>
        /// <param name="sessionCollectionCleaner">
        /// A session data collection cleaner. Services internal to the IDS subsystem will handle notifications on active session
        /// creation changes and session closure. This allows clean-up of cached session data without knowing where the cached data
        /// is stored. Please ensure that the dependency is injected with the service provider given into this event during
        /// construction as a singleton.
        /// </param>
        /// <param name="usageConfig">(Optional) Explicitly enables event channel processing. This defaults to full event channel processing mode.</param>
        /// <param name="authTokenFactory">(Optional) Gets the authentication token per-request. If empty or default, <paramref name="sessionFactory"/> is used in its place.</param>
        public static void TryUseIdsEvents(
            Uri identityServiceUri,
            Func<string> sessionFactory,
            ICollectionCleaner<SessionDataKey> sessionCollectionCleaner,
            IEventChannelUsageConfig usageConfig = default,
            Func<string> authTokenFactory = default)
        {
            // Runs on a thread-pool task and is never awaited, so the caller returns at once and
            // any failure surfaces only through the logger below. Callers cannot tell when or
            // whether the channel connected.
            _ = Task.Run(
                async () =>
                {
                    try
                    {
                        // Fast path without the lock: once a provider exists, every later call
                        // returns here and does not connect again, even with a different URI or
                        // token.
                        if (provider is not null)
                        {
                            return;
                        }

                        // Double-checked lock so concurrent first calls build exactly one service
                        // provider; the second check catches a caller that waited on the lock
                        // while another built it.
                        lock (initSync)
                        {
                            if (provider is not null)
                            {
                                return;
                            }

                            // Dictates this instance uses verbose event channel processing mode.
                            usageConfig ??= new EventChannelUsageConfig
                            {
                                IsEnabled = true
                            };

                            // Start events subsystem.
                            provider = new ServiceCollection()
                                .AddIdsEvents(usageConfig, sessionCollectionCleaner)
                                .BuildServiceProvider();
                        }

                        // Resolved outside the lock, so connecting never holds the init lock. Only
                        // the call that built the provider reaches this point.
                        var service = provider.GetRequiredService<IEventChannelConnectionService>();

                        // An empty or null token from the factory counts the same as no factory
                        // and falls back to the session ID.
                        var token = authTokenFactory?.Invoke();

                        // Check for possibility the user wants to supply their own token.
                        if (!string.IsNullOrEmpty(token))
                        {
                            // AbsoluteUri is taken at connect time, so a null identityServiceUri
                            // throws here, after the provider is already built, which leaves later
                            // calls unable to retry.
                            await service.TryConnectByKeyAsync(identityServiceUri.AbsoluteUri, token).ConfigureAwait(false);
                        }
                        else
                        {
                            // Try underlying session instead.
                            await service.TryConnectAsync(identityServiceUri.AbsoluteUri, sessionFactory()).ConfigureAwait(false);
                        }
                    }
                    catch (Exception exception) when (GlobalLoggingState.IsExceptionLoggerFactorySet)
                    {
                        // The filter means that when no global logger factory is set, the
                        // exception is not caught and faults the discarded task unobserved.
                        GlobalLoggingState.ExceptionLoggerFactory
                            .CreateLogger()
                            .LogException("Could not activate IDS event channel.", exception);
                    }
                });
        }

        #endregion Public Functionality
    }
}
