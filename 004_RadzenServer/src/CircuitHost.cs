using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.AspNetCore.SignalR;
using Microsoft.JSInterop;

namespace Radzen.Server
{
    /// <summary>
    /// One design canvas connection: the renderer and JS runtime of its user-app scope.
    /// </summary>
    public class CircuitHost : IDisposable
    {
        private readonly IDisposable scope;

        public CircuitHost(CircuitClientProxy client, RemoteRenderer renderer, IJSRuntime runtime, IDisposable scope)
        {
            Client = client;
            Renderer = renderer;
            Runtime = runtime;
            this.scope = scope;
        }

        public CircuitClientProxy Client { get; }

        public RemoteRenderer Renderer { get; }

        public IJSRuntime Runtime { get; }

        public void Dispose()
        {
            Renderer.Dispose();
            scope?.Dispose();
        }
    }

    /// <summary>
    /// The client of one SignalR connection, known by its connection id.
    /// </summary>
    public class CircuitClientProxy : IClientProxy
    {
        public CircuitClientProxy(ISingleClientProxy clientProxy, string connectionId)
        {
            Client = clientProxy;
            ConnectionId = connectionId;
        }

        public ISingleClientProxy Client { get; }

        public string ConnectionId { get; }

        public Task SendCoreAsync(string method, object[] args, CancellationToken cancellationToken = default)
        {
            return Client.SendCoreAsync(method, args, cancellationToken);
        }
    }

    /// <summary>
    /// Runs every work item at once on the calling thread.
    /// </summary>
    public class NullDispatcher : Microsoft.AspNetCore.Components.Dispatcher
    {
        public override bool CheckAccess() => true;

        public override Task InvokeAsync(Action workItem)
        {
            return InvokeAsync(() =>
            {
                workItem();
                return true;
            });
        }

        public override Task InvokeAsync(Func<Task> workItem)
        {
            try
            {
                return workItem();
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        public override Task<TResult> InvokeAsync<TResult>(Func<TResult> workItem)
        {
            return InvokeAsync(() => Task.FromResult(workItem()));
        }

        public override Task<TResult> InvokeAsync<TResult>(Func<Task<TResult>> workItem)
        {
            try
            {
                return workItem();
            }
            catch (Exception ex)
            {
                return Task.FromException<TResult>(ex);
            }
        }
    }

    /// <summary>
    /// Sends the JS interop calls of a design canvas to its connection.
    /// </summary>
    public class RadzenJSRuntime : Microsoft.JSInterop.JSRuntime
    {
        private CircuitClientProxy clientProxy;

        /// <summary>
        /// This must be called before any component makes a JS call, as RemoteRenderer's.
        /// </summary>
        public void Initialize(CircuitClientProxy clientProxy)
        {
            this.clientProxy = clientProxy;
        }

        // The canvas answers with EndInvoke, which completes the call through DotNetDispatcher.
        protected override void BeginInvokeJS(long taskId, string identifier, string argsJson, JSCallResultType resultType, long targetInstanceId)
        {
            _ = clientProxy.SendAsync("JS.BeginInvokeJS", taskId, identifier, argsJson, (int)resultType, targetInstanceId);
        }

        protected override void EndInvokeDotNet(Microsoft.JSInterop.Infrastructure.DotNetInvocationInfo invocationInfo, in Microsoft.JSInterop.Infrastructure.DotNetInvocationResult invocationResult)
        {
            var result = invocationResult.Success ? invocationResult.ResultJson : invocationResult.Exception.ToString();

            _ = clientProxy.SendAsync("JS.EndInvokeDotNet", invocationInfo.CallId, invocationResult.Success, result);
        }
    }

    /// <summary>
    /// A browser event as the design canvas sends it.
    /// </summary>
    public class RadzenWebEventDescriptor
    {
        public ulong EventHandlerId { get; set; }

        public string EventName { get; set; }

        public EventFieldInfo EventFieldInfo { get; set; }
    }

    /// <summary>
    /// A browser event with its arguments read as the EventArgs type its handler takes.
    /// </summary>
    public class WebEventData
    {
        public static WebEventData Parse(Microsoft.AspNetCore.Components.RenderTree.Renderer renderer, RadzenWebEventDescriptor eventDescriptor, string eventArgsJson)
        {
            var eventArgs = (EventArgs)JsonSerializer.Deserialize(eventArgsJson, renderer.GetEventArgsType(eventDescriptor.EventHandlerId), JsonSerializerOptions.Web);

            // Values come as JSON; a bound input takes them as string or bool, as Blazor's own
            // parser gives them.
            if (eventArgs is ChangeEventArgs change)
            {
                change.Value = Value(change.Value);
            }

            if (eventDescriptor.EventFieldInfo != null)
            {
                eventDescriptor.EventFieldInfo.FieldValue = Value(eventDescriptor.EventFieldInfo.FieldValue);
            }

            return new WebEventData { EventHandlerId = eventDescriptor.EventHandlerId, EventFieldInfo = eventDescriptor.EventFieldInfo, EventArgs = eventArgs };
        }

        private static object Value(object value)
        {
            return value is JsonElement json ? json.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, JsonValueKind.String => json.GetString(), _ => null } : value;
        }

        public ulong EventHandlerId { get; set; }

        public EventFieldInfo EventFieldInfo { get; set; }

        public EventArgs EventArgs { get; set; }
    }
}
