using System.Collections.Concurrent;

namespace Radzen.Server
{
    /// <summary>
    /// Tracks one rendering host per SignalR connection id, in a ConcurrentDictionary, as
    /// connections render, send events and disconnect at the same time.
    /// </summary>
    public class ComponentHubService
    {
        readonly SolutionFacade compiler;
        readonly ConcurrentDictionary<string, CircuitHost> hosts = new();

        public ComponentHubService(SolutionFacade compiler)
        {
            this.compiler = compiler;
        }

        public async Task Connect(string fileName, CircuitClientProxy proxy)
        {
            var result = await compiler.Connect(fileName, proxy);

            // Reconnecting with the same connection id replaces the previous host, which is
            // disposed then.
            hosts.TryGetValue(proxy.ConnectionId, out var previous);
            hosts[proxy.ConnectionId] = result;
            previous?.Dispose();
        }

        public void Disconnect(CircuitHost host)
        {
            hosts.TryRemove(host.Client.ConnectionId, out _);
            compiler.Disconnect(host.Client.ConnectionId);
            host.Dispose();
        }

        public bool TryGetHost(string connectionId, out CircuitHost host)
        {
            return hosts.TryGetValue(connectionId, out host);
        }
    }
}
