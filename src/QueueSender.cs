using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MessageHandler.Runtime.AtomicProcessing
{
    /// <summary>
    /// Caches one ServiceBusMessageSender per destination hash, so every destination gets its own
    /// client and sender pool, created once.
    /// </summary>
    internal class QueueSender : ISendMessagesTo<QueueDestination>
    {
        private readonly ThreadSafeConcurrentDictionary<int, ServiceBusMessageSender> _senders = new ThreadSafeConcurrentDictionary<int, ServiceBusMessageSender>();

        public async Task SendAsync(IDestination destination, IEnumerable<RoutingOperation> routingOperations, AtomicContext AtomicContext)
        {

            // Destinations of any other type are ignored without error.
            if (destination is not QueueDestination typedDestination)
            {
                return;
            }

            var hashCode = typedDestination.GetHashCode();

            // Keyed by hash code alone, so two destinations with equal hashes share one sender.
            var sender = _senders.GetOrAdd(hashCode, h => new ServiceBusMessageSender(typedDestination.Path, typedDestination.Connectionstring));

            await sender.SendAsync(routingOperations, AtomicContext).ConfigureAwait(false);
        }
    }
}
