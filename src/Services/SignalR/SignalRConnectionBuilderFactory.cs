/*
 * Hands out a new SignalRConnectionBuilder on every call, so each connect attempt configures its
 * own builder.
 */
using Melnotro.Sdk.Ids.Infrastructure.Builders;

namespace Melnotro.Sdk.Ids.Services.SignalR
{
    public class SignalRConnectionBuilderFactory : ISignalRConnectionBuilderFactory
    {
        public ISignalRConnectionBuilder Create() =>
            new SignalRConnectionBuilder();
    }
}
