/*
 * Runs the senders against one local namespace shared by every test of the class, which the
 * fixture opens on construction and closes on disposal. Each test configures its own service
 * collection through the routing configuration or the immediate dispatching pipeline. It then
 * resolves a sender, sends routing operations and reads what the namespace stored under each path.
 * Every test uses its own entity paths, so messages left by other tests in the shared namespace
 * never reach its assertions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Transactions;
using Azure.Messaging.ServiceBus;
using Microsoft.Extensions.DependencyInjection;
using Stubs;
using Xunit;

namespace MessageHandler.Runtime.AtomicProcessing.Tests
{
    public class ServiceBusFixture : IDisposable
    {
        /// <summary>
        /// xUnit makes one fixture for the class and hands it to each test instance, so the port is
        /// bound once; a non-numeric SERVICEBUS_PORT makes int.Parse throw here.
        /// </summary>
        public ServiceBusFixture()
        {
            var port = Environment.GetEnvironmentVariable("SERVICEBUS_PORT") ?? "5672";
            ConnectionString = $"Endpoint=sb://localhost:{port};SharedAccessKeyName=any;SharedAccessKey=any;UseDevelopmentEmulator=true";
            Namespace = new ServiceBusNamespace(int.Parse(port));
            Namespace.Open();
        }

        public string ConnectionString { get; }

        public ServiceBusNamespace Namespace { get; }

        public void Dispose() => Namespace.Close();
    }

    public class SendTests : IClassFixture<ServiceBusFixture>
    {
        private readonly ServiceBusFixture _serviceBus;

        public SendTests(ServiceBusFixture serviceBus) => _serviceBus = serviceBus;

        [Fact]
        public async Task QueueDeliversTheRoutingOperationsInOrderWithTheirHeaders()
        {
            var services = new ServiceCollection();
            var destination = new RoutingConfiguration(new RuntimeConfiguration(services)).Queue("routed-queue", _serviceBus.ConnectionString);

            // A null context sends outside any transaction, and the messages are expected at once,
            // in order, with each header as an application property.
            await Resolve<QueueDestination>(services).SendAsync(destination, new[] { Operation("first", "a"), Operation("second", "b") }, null);

            AssertDelivered("routed-queue", ("first", "a"), ("second", "b"));
        }

        [Fact]
        public async Task TopicDeliversTheRoutingOperationsInOrderWithTheirHeaders()
        {
            var services = new ServiceCollection();
            var destination = new RoutingConfiguration(new RuntimeConfiguration(services)).Topic("routed-topic", _serviceBus.ConnectionString);

            await Resolve<TopicDestination>(services).SendAsync(destination, new[] { Operation("first", "a"), Operation("second", "b") }, null);

            AssertDelivered("routed-topic", ("first", "a"), ("second", "b"));
        }

        [Fact]
        public async Task ImmediateDispatchDeliversToQueuesAndTopics()
        {
            var services = new ServiceCollection();
            // The immediate pipeline is given no destinations up front, yet the destinations built
            // directly below are expected to reach their paths.
            new ImmediateDispatchingPipelineConfiguration(services).EnableQueues().EnableTopics();

            await Resolve<QueueDestination>(services).SendAsync(new QueueDestination("immediate-queue", _serviceBus.ConnectionString), new[] { Operation("to queue", "a") }, null);
            await Resolve<TopicDestination>(services).SendAsync(new TopicDestination("immediate-topic", _serviceBus.ConnectionString), new[] { Operation("to topic", "b") }, null);

            AssertDelivered("immediate-queue", ("to queue", "a"));
            AssertDelivered("immediate-topic", ("to topic", "b"));
        }

        [Fact]
        public async Task AnAtomicSendJoinsTheContextsTransaction()
        {
            var services = new ServiceCollection();
            var routing = new RoutingConfiguration(new RuntimeConfiguration(services));
            var committed = routing.Queue("atomic-committed", _serviceBus.ConnectionString);
            var rolledBack = routing.Queue("atomic-rolled-back", _serviceBus.ConnectionString);
            var sender = Resolve<QueueDestination>(services);
            await using var client = new ServiceBusClient(_serviceBus.ConnectionString);

            using (var transaction = new CommittableTransaction())
            {
                // The second operation keeps its empty header dictionary, checking that a message
                // without headers is still sent.
                await sender.SendAsync(committed, new[] { Operation("with header", "a"), new RoutingOperation { Message = new Message { Body = Encoding.UTF8.GetBytes("without header") } } }, Context(client, transaction));
                // Nothing is stored before the commit, which shows the send joined the
                // transaction, since the namespace holds such messages until discharge.
                Assert.Empty(_serviceBus.Namespace.Messages("atomic-committed"));
                transaction.Commit();
            }
            using (var transaction = new CommittableTransaction())
            {
                await sender.SendAsync(rolledBack, new[] { Operation("rolled back", "a") }, Context(client, transaction));
                // The namespace drops what it held for a failed discharge, so after this rollback
                // the path is expected to stay empty.
                transaction.Rollback();
            }

            var messages = _serviceBus.Namespace.Messages("atomic-committed");
            Assert.Equal(new[] { "with header", "without header" }, messages.Select(Body));
            // The context's partitionKey item is expected as the x-opt-partition-key annotation,
            // and transactionPartitionKey as x-opt-via-partition-key, on every message.
            Assert.All(messages, m => Assert.Equal("tenant", Annotation(m, "x-opt-partition-key")));
            Assert.All(messages, m => Assert.Equal("via", Annotation(m, "x-opt-via-partition-key")));
            Assert.Empty(_serviceBus.Namespace.Messages("atomic-rolled-back"));
            // The namespace counts sender links still open per path, so 0 means the atomic send
            // closed its link to this queue.
            Assert.Equal(0, _serviceBus.Namespace.OpenLinks("atomic-committed"));
        }

        [Fact]
        public async Task AContextWithAPartitionKeyAloneSendsThroughThePoolOutsideTheAmbientTransaction()
        {
            var services = new ServiceCollection();
            var destination = new RoutingConfiguration(new RuntimeConfiguration(services)).Queue("keyed-queue", _serviceBus.ConnectionString);

            // The scope is disposed without Complete and so rolls back; the test expects the
            // message stored anyway, which holds only if a context with just a partition key keeps
            // the send out of the ambient transaction.
            using (new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                await Resolve<QueueDestination>(services).SendAsync(destination, new[] { Operation("keyed", "a") }, new AtomicContext { Items = { ["partitionKey"] = "tenant" } });

            // Assert.Single also fails if more than one message arrived.
            Assert.Equal("tenant", Annotation(Assert.Single(_serviceBus.Namespace.Messages("keyed-queue")), "x-opt-partition-key"));
        }

        [Fact]
        public async Task SendersIgnoreDestinationsOfTheOtherKind()
        {
            var services = new ServiceCollection();
            new ImmediateDispatchingPipelineConfiguration(services).EnableQueues().EnableTopics();

            // Each sender is handed a destination of the other kind, and the namespace stores
            // whatever any link sends, so empty paths mean no send was made.
            await Resolve<QueueDestination>(services).SendAsync(new TopicDestination("mismatched-topic", _serviceBus.ConnectionString), new[] { Operation("lost", "a") }, null);
            await Resolve<TopicDestination>(services).SendAsync(new QueueDestination("mismatched-queue", _serviceBus.ConnectionString), new[] { Operation("lost", "a") }, null);

            Assert.Empty(_serviceBus.Namespace.Messages("mismatched-topic"));
            Assert.Empty(_serviceBus.Namespace.Messages("mismatched-queue"));
        }

        /// <summary>
        /// Builds the provider only when called, after the test's configuration calls have put all
        /// registrations in the collection.
        /// </summary>
        private static ISendMessagesTo<TDestination> Resolve<TDestination>(IServiceCollection services)
            => services.BuildServiceProvider().GetRequiredService<ISendMessagesTo<TDestination>>();

        private static RoutingOperation Operation(string body, string kind)
            => new RoutingOperation { Message = new Message { Body = Encoding.UTF8.GetBytes(body) }, Headers = { ["kind"] = kind } };

        private static AtomicContext Context(ServiceBusClient client, Transaction transaction)
            => new AtomicContext { Items = { ["client"] = client, ["transaction"] = transaction, ["partitionKey"] = "tenant", ["transactionPartitionKey"] = "via" } };

        private static string Body(Amqp.Message message) => Encoding.UTF8.GetString((byte[])message.Body);

        /// <summary>
        /// A message with no annotations throws a NullReferenceException here, failing the test
        /// rather than comparing.
        /// </summary>
        private static object Annotation(Amqp.Message message, string name) => message.MessageAnnotations[new Amqp.Types.Symbol(name)];

        private void AssertDelivered(string path, params (string Body, string Kind)[] expected)
        {
            var messages = _serviceBus.Namespace.Messages(path);
            // Body and kind pairs are compared in order, so a reordered or missing message fails,
            // as does one whose kind property is absent.
            Assert.Equal(expected, messages.Select(m => (Body(m), (string)m.ApplicationProperties["kind"])));
        }
    }
}
