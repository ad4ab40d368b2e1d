namespace Radzen.Server
{
    /// <summary>
    /// Tracks one rendering host per SignalR connection id. A plain Dictionary is used, so
    /// concurrent calls are not synchronized.
    /// </summary>
    public class ComponentHubService
    {
        readonly SolutionFacade compiler;
        readonly Dictionary<string, CircuitHost> hosts = new();

        public ComponentHubService(SolutionFacade compiler)
        {
            this.compiler = compiler;
        }

        public async Task Connect(string fileName, CircuitClientProxy proxy)
        {
            var result = await compiler.Connect(fileName, proxy);

            // Reconnecting with the same connection id replaces the previous host without
            // disposing it.
            hosts[proxy.ConnectionId] = result;
        }

        public void Disconnect(CircuitHost host)
        {
            hosts.Remove(host.Client.ConnectionId);
            compiler.Disconnect(host.Client.ConnectionId);
            host.Dispose();
        }

        public bool TryGetHost(string connectionId, out CircuitHost host)
        {
            return hosts.TryGetValue(connectionId, out host);
        }
    }
}
