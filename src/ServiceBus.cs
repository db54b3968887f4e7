/*
 * Extension methods that wire Service Bus queue and topic sending into configuration. Each
 * registers the matching sender as a singleton ISendMessagesTo service, and the routing variants
 * return a destination holding the path and connection string.
 */
using Microsoft.Extensions.DependencyInjection;

namespace MessageHandler.Runtime.AtomicProcessing
{

    public static class ServiceBus
    {
        public static IDestination Queue(this RoutingConfiguration configuration, string path, string connectionstring)
        {
            // The registration is added again on every call, so calling Queue for several paths
            // adds one descriptor per call.
            configuration.Configuration.ServiceCollection.AddSingleton<ISendMessagesTo<QueueDestination>, QueueSender>();
            return new QueueDestination(path, connectionstring);
        }

        public static ImmediateDispatchingPipelineConfiguration EnableQueues(this ImmediateDispatchingPipelineConfiguration configuration)
        {
            configuration.ServiceCollection.AddSingleton<ISendMessagesTo<QueueDestination>, QueueSender>();
            return configuration;
        }

        public static IDestination Topic(this RoutingConfiguration configuration, string path, string connectionstring)
        {
            configuration.Configuration.ServiceCollection.AddSingleton<ISendMessagesTo<TopicDestination>, TopicSender>();
            return new TopicDestination(path, connectionstring);
        }

        public static ImmediateDispatchingPipelineConfiguration EnableTopics(this ImmediateDispatchingPipelineConfiguration configuration)
        {
            configuration.ServiceCollection.AddSingleton<ISendMessagesTo<TopicDestination>, TopicSender>();
            return configuration;
        }
    }
}
