// Stand-in for the runtime that loads this extension: no registry serves it, so these are plain
// holders of the values that the extension reads, with no logic of the runtime's own.
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace MessageHandler.Runtime.AtomicProcessing
{
    public interface IDestination
    {
    }

    public interface ISendMessagesTo<TDestination>
    {
        Task SendAsync(IDestination destination, IEnumerable<RoutingOperation> routingOperations, AtomicContext atomicContext);
    }

    public class Message
    {
        public byte[] Body { get; set; }
    }

    public class RoutingOperation
    {
        public Message Message { get; set; }

        public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
    }

    public class AtomicContext
    {
        public IDictionary<string, object> Items { get; set; } = new Dictionary<string, object>();
    }

    public class RuntimeConfiguration
    {
        public RuntimeConfiguration(IServiceCollection serviceCollection)
        {
            ServiceCollection = serviceCollection;
        }

        public IServiceCollection ServiceCollection { get; private set; }
    }

    public class RoutingConfiguration
    {
        public RoutingConfiguration(RuntimeConfiguration configuration)
        {
            Configuration = configuration;
        }

        public RuntimeConfiguration Configuration { get; private set; }
    }

    public class ImmediateDispatchingPipelineConfiguration
    {
        public ImmediateDispatchingPipelineConfiguration(IServiceCollection serviceCollection)
        {
            ServiceCollection = serviceCollection;
        }

        public IServiceCollection ServiceCollection { get; private set; }
    }
}
