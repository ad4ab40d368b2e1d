/*
 * Runs Blazor components on the server outside a real circuit and pushes each render batch to a
 * SignalR client. UpdateDisplayAsync serializes every batch with the framework's internal batch
 * writer, which is reached through reflection, and sends it as base64 text. AddComponentAsync
 * creates a root component, announces it to the client and renders it. Initialize must supply the
 * client proxy before either of these runs. The static ClearCache empties several internal
 * framework caches, also through reflection.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace Radzen.Server
{
    public class RemoteRenderer : Microsoft.AspNetCore.Components.RenderTree.Renderer
    {
        public override Dispatcher Dispatcher { get; } = new NullDispatcher();

        /// <summary>
        /// Stays null until Initialize is called; both sending paths dereference it.
        /// </summary>
        private CircuitClientProxy clientProxy;
        private static readonly Type writer;
        private static readonly MethodInfo writeMethod;
        /// <summary>
        /// These static initializers look up internal framework types and members by name; if any
        /// lookup returns null, type initialization throws and the whole class becomes unusable.
        /// </summary>
        private static Type componentProperties = typeof(ComponentBase).Assembly.GetType("Microsoft.AspNetCore.Components.Reflection.ComponentProperties");
        private static MethodInfo componentPropertiesClearCache = componentProperties.GetMethod("ClearCache", BindingFlags.Static | BindingFlags.Public);
        private static readonly Type componentFactory = typeof(ComponentBase).Assembly.GetType("Microsoft.AspNetCore.Components.ComponentFactory");
        private static readonly MethodInfo componentFactoryClearCache = componentFactory.GetMethod("ClearCache", BindingFlags.Static | BindingFlags.Public);
        private static readonly Type cascadingParameterState = typeof(ComponentBase).Assembly.GetType("Microsoft.AspNetCore.Components.CascadingParameterState");
        private static readonly FieldInfo cachedInfos = cascadingParameterState.GetField("_cachedInfos", BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly MethodInfo cachedInfosClear = cachedInfos.FieldType.GetMethod("Clear", BindingFlags.Instance | BindingFlags.Public);
        private static readonly object paramInfoCache = typeof(System.Linq.Expressions.Expression).Assembly.GetType("System.Dynamic.Utils.TypeExtensions").GetField("s_paramInfoCache", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        private static readonly FieldInfo paramInfoCacheEntriesField = paramInfoCache.GetType().GetField("_entries", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo eventBindingsField = typeof(Microsoft.AspNetCore.Components.RenderTree.Renderer).GetField("_eventBindings", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Field initializers run before this body, so writer and writeMethod are assigned after
        /// all the other static handles.
        /// </summary>
        static RemoteRenderer()
        {
            writer = typeof(Circuit).Assembly.GetType("Microsoft.AspNetCore.Components.Server.Circuits.RenderBatchWriter");
            writeMethod = writer.GetMethod("Write", [typeof(RenderBatch).MakeByRefType()]);
        }

        public RemoteRenderer(IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
          : base(serviceProvider, loggerFactory)
        {
        }

        /// <summary>
        /// Returns a completed task without awaiting the send, so rendering never waits for the
        /// client, and send failures go unobserved.
        /// </summary>
        protected override Task UpdateDisplayAsync(in RenderBatch renderBatch)
        {
            string data;

            using (var stream = new MemoryStream())
            {
                // The writer's constructor is called with the stream and false as its second
                // argument.
                var instance = Activator.CreateInstance(writer, stream, false);

                using (instance as IDisposable)
                {
                    writeMethod.Invoke(instance, [renderBatch]);
                }

                // The bytes are taken only after the writer's using block has disposed it.
                data = Convert.ToBase64String(stream.ToArray());
            }

            // Every batch is sent with id 0.
            _ = clientProxy.SendAsync("renderBatch", 0, data);

            return Task.CompletedTask;
        }

        public Task AddComponentAsync<TComponent>(ParameterView parameters) where TComponent : IComponent
        {
            return AddComponentAsync(typeof(TComponent), parameters);
        }

        public Task AddComponentAsync(Type componentType, ParameterView parameters)
        {
            IComponent component = InstantiateComponent(componentType);

            var componentId = AssignRootComponentId(component);

            // The client is told about the new component id before the first render of that
            // component starts.
            _ = clientProxy.SendAsync("attachComponent", componentId, 0);

            return RenderRootComponentAsync(componentId, parameters);
        }

        protected override void HandleException(Exception exception)
        {
            // Rethrows with the original stack trace, so render errors surface to whoever
            // triggered the render.
            ExceptionDispatchInfo.Capture(exception).Throw();
        }

        protected override IComponent ResolveComponentForRenderMode([System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.All)] Type componentType, int? parentComponentId, IComponentActivator componentActivator, IComponentRenderMode renderMode)
        {
            // The render mode is ignored; every component is created directly by the activator.
            return componentActivator.CreateInstance(componentType);
        }

        public void Initialize(CircuitClientProxy clientProxy)
        {
            this.clientProxy = clientProxy;
        }

        /// <summary>
        /// Resets framework-wide static caches, so it affects every renderer in the process, not
        /// just one instance.
        /// </summary>
        public static void ClearCache()
        {
            componentPropertiesClearCache.Invoke(null, []);
            componentFactoryClearCache.Invoke(null, []);
            cachedInfosClear.Invoke(cachedInfos.GetValue(null), []);
            RouteView.ClearCache();
            AssemblyMetadata.ClearCache();
            
            // Clear cache for Expression Trees
            var cacheEntries = paramInfoCacheEntriesField.GetValue(paramInfoCache) as Array;

            // Nulls each slot in place, so the cache keeps the same array object.
            for (int i = 0; i < cacheEntries.Length; i++)
            {
                cacheEntries.SetValue(null, i);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The base class's private event-binding dictionary is emptied before base disposal
            // runs.
            var bindings = (System.Collections.IDictionary)eventBindingsField.GetValue(this);

            bindings.Clear();

            base.Dispose(disposing);
        }
    }
}
