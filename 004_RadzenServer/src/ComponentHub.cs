/*
 * SignalR hub that routes each connection's calls to the CircuitHost held for its connection id by
 * ComponentHubService. Render has the service create a host for a file, bound to the caller and
 * this connection. EndInvoke, BeginInvokeDotNetFromJS and DispatchEvent then look that host up and
 * do nothing when none exists, passing JS interop results, .NET calls from JS and browser events
 * to its runtime or renderer. Disconnecting removes and disposes the connection's host.
 */
using Microsoft.AspNetCore.SignalR;

namespace Radzen.Server
{
    public class ComponentHub : Hub
    {
        readonly ComponentHubService service;

        public ComponentHub(ComponentHubService service)
        {
            this.service = service;
        }

        public Task Render(string fileName)
        {
            return service.Connect(fileName, new CircuitClientProxy(Clients.Caller, Context.ConnectionId));
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            if (service.TryGetHost(Context.ConnectionId, out var host))
            {
                service.Disconnect(host);
            }

            return base.OnDisconnectedAsync(exception);
        }

        public void EndInvoke(long asyncHandle, bool succeeded, string arguments)
        {
            if (service.TryGetHost(Context.ConnectionId, out var host))
            {
                // Completes a pending JS call that the host's runtime started, using the result
                // arguments sent back.
                Microsoft.JSInterop.Infrastructure.DotNetDispatcher.EndInvokeJS((Microsoft.JSInterop.JSRuntime)host.Runtime, arguments);
            }
        }

        public void BeginInvokeDotNetFromJS(string callId, string assemblyName, string methodIdentifier, long dotNetObjectId, string arguments)
        {
            if (service.TryGetHost(Context.ConnectionId, out var host))
            {
                var invocationInfo = new Microsoft.JSInterop.Infrastructure.DotNetInvocationInfo(
                    assemblyName,
                    methodIdentifier,
                    dotNetObjectId,
                    callId);

                // Runs the requested .NET method on the host's runtime; callId identifies the
                // reply back to JS.
                Microsoft.JSInterop.Infrastructure.DotNetDispatcher.BeginInvokeDotNet((Microsoft.JSInterop.JSRuntime)host.Runtime, invocationInfo, arguments);
            }
        }

        public void DispatchEvent(RadzenWebEventDescriptor eventDescriptor, string eventArgsJson)
        {
            if (service.TryGetHost(Context.ConnectionId, out var host))
            {
                // The event arguments are parsed against the host's renderer before being
                // dispatched to the handler by id.
                var eventArgs = WebEventData.Parse(host.Renderer, eventDescriptor, eventArgsJson);
                host.Renderer.DispatchEventAsync(eventArgs.EventHandlerId, eventArgs.EventFieldInfo, eventArgs.EventArgs);
            }
        }
    }
}
