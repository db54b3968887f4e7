// Does the part of the runtime that loads the extension, which can't be had here: configures the
// destinations, resolves the senders and hands them routing operations, against the Service Bus
// stand-in from stubs/, then prints what the stand-in received.
using System;
using System.Linq;
using System.Text;
using System.Transactions;
using Azure.Messaging.ServiceBus;
using MessageHandler.Runtime.AtomicProcessing;
using Microsoft.Extensions.DependencyInjection;
using Stubs;

// Opens the local namespace on the port from SERVICEBUS_PORT, or 5672 if unset. It then builds two
// service providers: one from a routing configuration, where Queue and Topic register the senders
// and return destinations, and one from the immediate dispatching pipeline, which takes
// destinations built directly. Each sender sends without a context, then one queue send runs
// inside a committable transaction. The namespace is read back by path and closed last.
var port = Environment.GetEnvironmentVariable("SERVICEBUS_PORT") ?? "5672";
var connectionString = $"Endpoint=sb://localhost:{port};SharedAccessKeyName=any;SharedAccessKey=any;UseDevelopmentEmulator=true";
// int.Parse throws if SERVICEBUS_PORT is not a number, before anything is opened.
var serviceBus = new ServiceBusNamespace(int.Parse(port));
serviceBus.Open();

var routingServices = new ServiceCollection();
var routing = new RoutingConfiguration(new RuntimeConfiguration(routingServices));
var queue = routing.Queue("orders", connectionString);
var topic = routing.Topic("events", connectionString);
// Built after the Queue and Topic calls, since a provider does not see registrations added to the
// collection later.
var routed = routingServices.BuildServiceProvider();

var immediateServices = new ServiceCollection();
new ImmediateDispatchingPipelineConfiguration(immediateServices).EnableQueues().EnableTopics();
var immediate = immediateServices.BuildServiceProvider();

await routed.GetRequiredService<ISendMessagesTo<QueueDestination>>().SendAsync(queue, new[] { Operation("order 1", "routing"), Operation("order 2", "routing") }, null);
await routed.GetRequiredService<ISendMessagesTo<TopicDestination>>().SendAsync(topic, new[] { Operation("event 1", "routing"), Operation("event 2", "routing") }, null);
await immediate.GetRequiredService<ISendMessagesTo<QueueDestination>>().SendAsync(new QueueDestination("orders", connectionString), new[] { Operation("order 3", "immediate") }, null);
await immediate.GetRequiredService<ISendMessagesTo<TopicDestination>>().SendAsync(new TopicDestination("events", connectionString), new[] { Operation("event 3", "immediate") }, null);

await using (var client = new ServiceBusClient(connectionString))
using (var transaction = new CommittableTransaction())
{
    // The context hands the atomic send the caller's client and transaction along with a partition
    // key, which the print loop shows as the message's partition key annotation.
    var context = new AtomicContext { Items = { ["client"] = client, ["transaction"] = transaction, ["partitionKey"] = "customer-42" } };
    await routed.GetRequiredService<ISendMessagesTo<QueueDestination>>().SendAsync(queue, new[] { Operation("order 4", "atomic") }, context);
    // ServiceBusNamespace holds transactional messages until the transaction is discharged, so
    // order 4 is stored only when this commit goes through.
    transaction.Commit();
}

foreach (var path in new[] { "orders", "events" })
{
    Console.WriteLine(path);
    foreach (var message in serviceBus.Messages(path))
    {
        var properties = string.Join(", ", message.ApplicationProperties.Map.Select(p => $"{p.Key}={p.Value}"));
        // A message without annotations prints none.
        var partitionKey = message.MessageAnnotations?[new Amqp.Types.Symbol("x-opt-partition-key")] ?? "none";
        Console.WriteLine($"  {Encoding.UTF8.GetString((byte[])message.Body)} ({properties}) partition key: {partitionKey}");
    }
}
serviceBus.Close();

static RoutingOperation Operation(string body, string source)
    => new RoutingOperation { Message = new Message { Body = Encoding.UTF8.GetBytes(body) }, Headers = { ["source"] = source } };
