/*
 * Sends routed messages to one Service Bus entity path, turning each routing operation into a
 * ServiceBusMessage with its headers as application properties. With an atomic context, it reads a
 * client, partition keys and a transaction from the context items. If that client's namespace
 * appears in the connection string, a new sender from that client is used and disposed after the
 * send; otherwise a pooled sender is used. Sends run inside a scope for the context's transaction,
 * or with ambient transactions suppressed when there is none.
 */
using Azure.Messaging.ServiceBus;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;

namespace MessageHandler.Runtime.AtomicProcessing
{
    internal class ServiceBusMessageSender
    {
        CircularPool<ServiceBusSender> _pool;
        private string _path;
        private string _connectionString;

        internal ServiceBusMessageSender(string path, string connectionString)
        {
            _path = path;
            _connectionString = connectionString;
            var client = new ServiceBusClient(connectionString);
            // The pool holds one sender per processor, all created from the same client, and a
            // sender reported closed is replaced on the next Get.
            _pool = new CircularPool<ServiceBusSender>(Environment.ProcessorCount, () => client.CreateSender(path), o => !o.IsClosed);
        }

        internal Task SendAsync(IEnumerable<RoutingOperation> messages, AtomicContext atomicContext)
        {
            if (atomicContext != null)
            {
                atomicContext.Items.TryGetValue("client", out var client);
                atomicContext.Items.TryGetValue("partitionKey", out var partitionKey);
                atomicContext.Items.TryGetValue("transactionPartitionKey", out var transactionPartitionKey);
                atomicContext.Items.TryGetValue("transaction", out var transaction);
                var serviceBusMessages = messages.Select(m => ToServiceBusMessage(m.Message.Body, m.Headers, partitionKey as string, transactionPartitionKey as string)).ToArray();

                // A context client is reused only when it is a ServiceBusClient whose namespace is
                // found in this sender's connection string; any other value, or a mismatch, falls
                // back to the pool.
                ServiceBusSender sender = client is ServiceBusClient c && _connectionString.Contains(c.FullyQualifiedNamespace) ? c.CreateSender(_path) : null;

                if (sender != null)
                {
                    // The scope must be open when SendMessagesAsync is called, so the send enlists
                    // in the transaction; completing it does not await the send. The sender is
                    // disposed once the send is done, so its link is closed.
                    using (var scope = (transaction as Transaction).ToScope())
                    {
                        var task = sender.SendMessagesAsync(serviceBusMessages);
                        scope.Complete();
                        return task.ContinueWith(async t => { await sender.DisposeAsync(); await t; }).Unwrap();
                    }
                }

                sender = _pool.Get();

                using (var scope = (transaction as Transaction).ToScope())
                {
                    var task = sender.SendMessagesAsync(serviceBusMessages);
                    scope.Complete();
                    return task;
                }
            }



            // Without a context, the messages carry no partition keys and no transaction scope is
            // opened.
            return _pool.Get().SendMessagesAsync(messages.Select(m => ToServiceBusMessage(m.Message.Body, m.Headers, null, null)).ToArray());
        }

        internal ServiceBusMessage ToServiceBusMessage(ReadOnlyMemory<byte> body, IDictionary<string, string> headers, string partitionKey, string transactionPartitionKey)
        {
            var message = new ServiceBusMessage(body);
            message.PartitionKey = partitionKey;
            message.TransactionPartitionKey = transactionPartitionKey;

            foreach (var header in headers)
            {
                message.ApplicationProperties.Add(header.Key, header.Value);
            }

            return message;
        }
    }

}
