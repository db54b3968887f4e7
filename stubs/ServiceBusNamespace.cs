// Stand-in for an Azure Service Bus namespace, which can't be reached from here: an AMQP listener
// on localhost that the Azure SDK reaches through its development-emulator connection string. It
// answers the SDK's claims-based security requests, takes messages on sender links (batches
// unpacked) and keeps them in memory per entity path, and runs transactions on a coordinator link.
// It counts the sender links still open per entity path. Nothing receives from it.
using System;
using System.Collections.Generic;
using System.Linq;
using Amqp;
using Amqp.Framing;
using Amqp.Listener;
using Amqp.Sasl;
using Amqp.Transactions;
using Amqp.Types;

namespace Stubs
{
    public class ServiceBusNamespace : ILinkProcessor, IRequestProcessor
    {
        private const uint BatchFormat = 0x80013700;
        private readonly ContainerHost _host;
        private readonly Dictionary<string, List<Message>> _entities = new Dictionary<string, List<Message>>();
        private readonly Dictionary<string, List<(string Path, Message Message)>> _transactions = new Dictionary<string, List<(string, Message)>>();
        private readonly List<Target> _openLinks = new List<Target>();
        private int _lastTransaction;

        public ServiceBusNamespace(int port)
        {
            _host = new ContainerHost(new Address($"amqp://localhost:{port}"));
            _host.Listeners[0].SASL.EnableMechanism(new Symbol("MSSBCBS"), SaslProfile.Anonymous);
            _host.AddressResolver = (host, attach) => attach.Target is Coordinator ? "$coordinator" : null;
            _host.RegisterRequestProcessor("$cbs", this);
            _host.RegisterLinkProcessor(this);
        }

        public void Open() => _host.Open();

        public void Close() => _host.Close();

        public IReadOnlyList<Message> Messages(string path)
        {
            lock (_entities)
                return _entities.TryGetValue(path, out var messages) ? messages.ToList() : new List<Message>();
        }

        public int OpenLinks(string path)
        {
            lock (_openLinks)
                return _openLinks.Count(target => target.Address.TrimStart('/') == path);
        }

        int IRequestProcessor.Credit => 100;

        void IRequestProcessor.Process(RequestContext requestContext)
        {
            // Every put-token request gets status 202 here, whatever token it carries, whereas
            // Service Bus checks the token and answers an invalid one with an error status.
            requestContext.Complete(new Message { ApplicationProperties = new ApplicationProperties { ["status-code"] = 202 } });
        }

        void ILinkProcessor.Process(AttachContext attachContext)
        {
            attachContext.Attach.MaxMessageSize = 256 * 1024;
            if (attachContext.Attach.Target is Target target)
            {
                lock (_openLinks)
                    _openLinks.Add(target);
                attachContext.Link.AddClosedCallback((link, error) => { lock (_openLinks) _openLinks.Remove(target); });
            }
            attachContext.Link.InitializeReceiver(100, OnMessage, attachContext.Attach.Target);
            // Every link is accepted whatever its address, so a send to an entity that was never
            // created succeeds here, whereas Service Bus refuses the attach for an unknown entity.
            attachContext.Link.CompleteAttach(attachContext.Attach, null);
        }

        private void OnMessage(ListenerLink link, Message message, DeliveryState deliveryState, object target)
        {
            DeliveryState outcome = new Accepted();
            lock (_entities)
            {
                if (message.Body is Declare)
                    outcome = new Declared { TxnId = BitConverter.GetBytes(++_lastTransaction) };
                else if (message.Body is Discharge discharge && _transactions.Remove(Convert.ToHexString(discharge.TxnId), out var held) && !discharge.Fail)
                    foreach (var (path, heldMessage) in held)
                        Store(path, heldMessage);
                else if (target is Target entity)
                {
                    var path = entity.Address.TrimStart('/');
                    var messages = message.Format == BatchFormat
                        ? Unbatch((DataList)message.BodySection)
                        : new[] { message };
                    if (deliveryState is TransactionalState transactional)
                    {
                        var key = Convert.ToHexString(transactional.TxnId);
                        if (!_transactions.TryGetValue(key, out held))
                            _transactions[key] = held = new List<(string, Message)>();
                        held.AddRange(messages.Select(m => (path, m)));
                        outcome = new TransactionalState { TxnId = transactional.TxnId, Outcome = new Accepted() };
                    }
                    else
                        foreach (var m in messages)
                            Store(path, m);
                }
            }
            link.DisposeMessage(message, outcome, true);
        }

        private static IEnumerable<Message> Unbatch(DataList batch)
        {
            for (int i = 0; i < batch.Count; i++)
                yield return Message.Decode(new ByteBuffer(batch[i].Binary, 0, batch[i].Binary.Length, batch[i].Binary.Length));
        }

        private void Store(string path, Message message)
        {
            if (!_entities.TryGetValue(path, out var messages))
                _entities[path] = messages = new List<Message>();
            messages.Add(message);
        }
    }
}
