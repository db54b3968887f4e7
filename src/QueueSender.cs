using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MessageHandler.Runtime.AtomicProcessing
{
    /// <summary>
    /// Caches one ServiceBusMessageSender per destination, so every destination gets its own
    /// client and sender pool, created once.
    /// </summary>
    internal class QueueSender : ISendMessagesTo<QueueDestination>
    {
        private readonly ThreadSafeConcurrentDictionary<QueueDestination, ServiceBusMessageSender> _senders = new ThreadSafeConcurrentDictionary<QueueDestination, ServiceBusMessageSender>();

        public async Task SendAsync(IDestination destination, IEnumerable<RoutingOperation> routingOperations, AtomicContext atomicContext)
        {

            // Destinations of any other type are ignored without error.
            if (destination is not QueueDestination typedDestination)
            {
                return;
            }

            // Keyed by the destination itself, so only equal destinations share one sender.
            var sender = _senders.GetOrAdd(typedDestination, d => new ServiceBusMessageSender(d.Path, d.Connectionstring));

            await sender.SendAsync(routingOperations, atomicContext).ConfigureAwait(false);
        }
    }
}
