/*
 * Keeps component definitions keyed by assembly name, then namespace, then class. The private
 * constructor runs once to build Default: it scans every non-dynamic loaded assembly for public
 * classes implementing ICustomComponentRegistry, creates each one and lets it register its
 * assemblies. The Find methods walk the three levels and return null when any level is missing.
 */
using System;
using System.Linq;

namespace Radzen.Design
{
    public class ComponentRegistry : Container<AssemblyWithComponents, ComponentRegistry>
    {
        private ComponentRegistry()
        {
            var registryInterface = typeof(ICustomComponentRegistry);

            foreach (var registryType in AppDomain.CurrentDomain.GetAssemblies().Where(assembly => !assembly.IsDynamic).SelectMany(assembly =>
            {
                try
                {
                    // An assembly whose exported types cannot be read is skipped instead of
                    // aborting the whole scan.
                    return assembly.GetExportedTypes();
                }
                catch (Exception)
                {
                    return Enumerable.Empty<Type>();
                }
            }).Where(t => registryInterface.IsAssignableFrom(t) && t.IsClass))
            {
                // Each registry type needs a parameterless constructor; assemblies loaded after
                // Default is built are not scanned.
                var instance = Activator.CreateInstance(registryType) as ICustomComponentRegistry;

                instance.Register(this);
            }
        }

        public static ComponentRegistry Default { get; private set; } = new ComponentRegistry();

        public ComponentRegistry AddAssembly(string name, Action<AssemblyWithComponents> configure) => Add(name, configure);

        public Namespace FindNamespace(string assemblyName, string type)
        {
            if (TryGet(assemblyName, out AssemblyWithComponents assembly) && assembly.TryGet(type.GetNamespace(), out Namespace @namespace))
            {
                return @namespace;
            }

            return null;
        }

        public ComponentDefinition FindComponent(string assemblyName, string type)
        {
            if (TryGet(assemblyName, out AssemblyWithComponents assembly) && assembly.TryGet(type.GetNamespace(), out Namespace @namespace) && @namespace.TryGet(Template.Class(type), out ComponentDefinition definition))
            {
                return definition;
            }

            return null;
        }
    }
}
