using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MessageHandler.Runtime.AtomicProcessing
{
    /// <summary>
    /// Mirrors QueueSender for topics: it keeps one cached ServiceBusMessageSender per destination
    /// and ignores destinations that are not topics.
    /// </summary>
    internal class TopicSender : ISendMessagesTo<TopicDestination>
    {
        private readonly ThreadSafeConcurrentDictionary<TopicDestination, ServiceBusMessageSender> _senders = new ThreadSafeConcurrentDictionary<TopicDestination, ServiceBusMessageSender>();

        public async Task SendAsync(IDestination destination, IEnumerable<RoutingOperation> routingOperations, AtomicContext atomicContext)
        {

            if (destination is not TopicDestination typedDestination)
            {
                return;
            }

            // Senders are keyed by the destination itself, so destinations with the same hash
            // but another path keep their own senders.
            var sender = _senders.GetOrAdd(typedDestination, d => new ServiceBusMessageSender(d.Path, d.Connectionstring));

            await sender.SendAsync(routingOperations, atomicContext).ConfigureAwait(false);

        }
    }
}
