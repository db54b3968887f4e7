using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MessageHandler.Runtime.AtomicProcessing
{
    /// <summary>
    /// Mirrors QueueSender for topics: it keeps one cached ServiceBusMessageSender per destination
    /// hash and ignores destinations that are not topics.
    /// </summary>
    internal class TopicSender : ISendMessagesTo<TopicDestination>
    {
        private readonly ThreadSafeConcurrentDictionary<int, ServiceBusMessageSender> _senders = new ThreadSafeConcurrentDictionary<int, ServiceBusMessageSender>();

        public async Task SendAsync(IDestination destination, IEnumerable<RoutingOperation> routingOperations, AtomicContext AtomicContext)
        {

            if (destination is not TopicDestination typedDestination)
            {
                return;
            }

            // Senders are keyed only by this hash, so colliding destinations would share one
            // sender and send to the first path.
            var hashCode = typedDestination.GetHashCode();

            var sender = _senders.GetOrAdd(hashCode, h => new ServiceBusMessageSender(typedDestination.Path, typedDestination.Connectionstring));

            await sender.SendAsync(routingOperations, AtomicContext).ConfigureAwait(false);

        }
    }
}
