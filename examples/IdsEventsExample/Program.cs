/*
 * Keeps a local session cache in step with IDS logouts and reports each logout on the console. The
 * sessions named on the command line are put into a cache, and that same cache is handed to
 * AddIdsEvents. The provider then connects to the IDS URL in args[0] with the session id in
 * args[1]. After that a loop checks every 200 ms which named sessions have left the cache, prints
 * each one once, and stops on Ctrl+C.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melnotro.Sdk.Ids.Contracts.Models.Dto.Events;
using Melnotro.Sdk.Ids.Extensions;
using Melnotro.Sdk.Ids.Models.Configs;
using Melnotro.Sdk.Ids.Models.ValueObjects;
using Melnotro.Sdk.Ids.Services.EventChannels;
using Melnotro.Sdk.Ids.Services.Repositories;
using Microsoft.Extensions.DependencyInjection;

namespace Melnotro.Sdk.Ids.Examples
{
    /// <summary>
    /// A host that keeps its session cache in step with IDS logouts.
    /// Usage: IdsEventsExample IDS_URL SESSION_ID [user@tenant | jti]...
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var cache = new KeyValueRepository<SessionDataKey, string>();
            var sessions = args.Skip(2).ToList();
            // Each entry's value is the name as typed, so the loop below can print it. The key is
            // parsed from that name by Key.
            sessions.ForEach(session => cache.TryAdd(Key(session), session));

            using var provider = new ServiceCollection()
                .AddIdsEvents(new EventChannelUsageConfig { IsEnabled = true }, cache)
                .BuildServiceProvider();
            var connected = await provider.GetRequiredService<IEventChannelConnectionService>().TryConnectAsync(args[0], args[1]);
            Console.WriteLine($"Connected: {connected}");

            using var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (_, e) =>
            {
                // Setting Cancel keeps the process alive after Ctrl+C, so the loop ends normally
                // and the using declarations dispose the provider and the token source.
                e.Cancel = true;
                stop.Cancel();
            };
            while (!stop.IsCancellationRequested)
            {
                // ToList takes a snapshot because sessions.Remove would otherwise change the list
                // while it is being enumerated.
                foreach (var session in sessions.Where(session => !cache.TryGet(Key(session), out _)).ToList())
                {
                    Console.WriteLine($"Logged out: {session}");
                    sessions.Remove(session);
                }

                // WhenAny completes without throwing even when the delay is cancelled, so Ctrl+C
                // ends the wait and the loop exits instead of raising TaskCanceledException.
                await Task.WhenAny(Task.Delay(200, stop.Token));
            }
        }

        /// <summary>
        /// Reads a session named as user@tenant or by its token identifier.
        /// </summary>
        private static SessionDataKey Key(string session)
        {
            // "alice@t1" splits into two parts and becomes a user key. "abc" (one part) and
            // "a@b@c" (three parts) both fall through and use the whole string as the jti.
            var parts = session.Split('@');
            return parts.Length == 2
                ? new SessionDataKey(new UserReference { UserId = parts[0], TenantId = parts[1] })
                : new SessionDataKey(new TokenReference { Jti = session });
        }
    }
}
