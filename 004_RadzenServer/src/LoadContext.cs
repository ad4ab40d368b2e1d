/*
 * Loads a user solution's assemblies into a collectible context that can later be unloaded. Its
 * Resolving handler skips names starting with "_Microsoft", then looks for satellite resource
 * assemblies in project output culture folders. After that it tries solution projects compiled
 * into this context, and then the given metadata references, logging any name it cannot resolve.
 * Native libraries are looked up by exact file name in project directories. Dispose detaches the
 * handler and unloads.
 */
using Microsoft.CodeAnalysis;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace Radzen.Server
{
    /// <summary>
    /// Load context for user projects
    /// </summary>
    public class LoadContext : AssemblyLoadContext
    {
        private readonly SolutionContext solution;
        private readonly IEnumerable<MetadataReference> references;
        private readonly ILogger logger;

        /// <summary>
        /// Creates a new instance
        /// </summary>
        public LoadContext(SolutionContext solution, IEnumerable<MetadataReference> references, ILogger logger) : base(isCollectible: true)
        {
            this.solution = solution;
            this.references = references;
            this.logger = logger;

            // Resolving fires only after the default lookup fails, so Resolve handles only names
            // not found otherwise.
            Resolving += Resolve;
        }

        /// <summary>
        /// Free resources
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Unload starts the unload; the context is collected once nothing references its
            // assemblies.
            Resolving -= Resolve;
            Unload();
        }

        /// <inheritdoc/>
        protected override nint LoadUnmanagedDll(string unmanagedDllName)
        {
            // Every project directory is searched recursively for a file named exactly as
            // requested; the first match found is loaded.
            var path = solution.GetProjectContexts().SelectMany(p => Directory.EnumerateFiles(p.ProjectPath, unmanagedDllName, SearchOption.AllDirectories)).FirstOrDefault();

            if (path != null)
            {
                return LoadUnmanagedDllFromPath(path);
            }

            // The base implementation returns zero, which lets the runtime's default probing
            // handle the library.
            return base.LoadUnmanagedDll(unmanagedDllName);
        }

        private Assembly Resolve(AssemblyLoadContext context, AssemblyName assemblyName)
        {
            if (assemblyName.FullName.StartsWith("_Microsoft"))
            {
                // Returning null leaves the name unresolved by this handler.
                return null;
            }

            // Example: project output "App.dll" maps to "App.resources", so a request for
            // "App.resources" with culture "de" loads "de/App.resources.dll" from the output
            // directory.
            if (assemblyName.Name.EndsWith(".resources") && !string.IsNullOrEmpty(assemblyName.CultureName))
            {
                foreach (var projectContext in solution.GetProjectContexts())
                {
                    var resource = Path.ChangeExtension(Path.GetFileName(projectContext.Project.OutputFilePath), ".resources");
                    if (resource == assemblyName.Name)
                    {
                        var outputPath = Path.GetDirectoryName(projectContext.Project.OutputFilePath);
                        return LoadFromAssemblyPath(Path.Combine(outputPath, assemblyName.CultureName, assemblyName.Name + ".dll"));
                    }
                }
            }

            // Solution projects are tried before references; a name neither resolves is logged and
            // returned as null.
            var assembly = LoadFromSolution(assemblyName) ?? LoadFromReferencedAssemblies(assemblyName);
            if (assembly == null)
            {
                logger.Info("Could not resolve " + assemblyName.Name);
            }
            return assembly;
        }

        private Assembly LoadFromReferencedAssemblies(AssemblyName assemblyName)
        {
            // Matched by the file name of the reference's display path.
            var reference = references.FirstOrDefault(r => Path.GetFileName(r.Display) == assemblyName.Name + ".dll");
            if (reference != null)
            {
                // The first matching reference is loaded from its display string used as a path.
                return LoadFromAssemblyPath(reference.Display);
            }
            return null;
        }

        private Assembly LoadFromSolution(AssemblyName assemblyName)
        {
            foreach (var projectContext in solution.GetProjectContexts())
            {
                if (projectContext.Project.AssemblyName == assemblyName.Name)
                {
                    // The first project whose assembly name matches is compiled into this context,
                    // and the result is returned.
                    return projectContext.CompileIn(this);
                }
            }
            return null;
        }
    }
}
