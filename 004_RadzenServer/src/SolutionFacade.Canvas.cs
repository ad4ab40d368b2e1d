using System.Collections.Concurrent;
using Microsoft.CodeAnalysis;
using Radzen.Design;

namespace Radzen.Server;

public partial class SolutionFacade
{
    /// <summary>
    /// The router of each canvas by connection id, with the file it shows. A reconnect replaces
    /// the entry; a closed connection removes it, also while a render goes through them.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string FileName, RouterService Router)> canvases = new();

    /// <summary>
    /// Once the file's project can render, makes a canvas for the connection and shows the file
    /// on it as saved or last updated.
    /// </summary>
    public async Task<CircuitHost> Connect(string fileName, CircuitClientProxy proxy)
    {
        CircuitHost host = null;

        await DispatchWhenReadyToRender(fileName, async server =>
        {
            (host, var router) = await server.Connect(proxy);

            var source = server.Context.TryReadFile(fileName, out var text) ? text : await File.ReadAllTextAsync(fileName);

            await server.Route(router, await server.Compile(fileName, source), true);

            // A canvas whose Connect failed is not kept.
            canvases[proxy.ConnectionId] = (fileName, router);
        });

        return host;
    }

    /// <summary>
    /// Drops the canvas of a closed connection.
    /// </summary>
    public void Disconnect(string connectionId)
    {
        canvases.TryRemove(connectionId, out _);
    }

    /// <summary>
    /// Drops the caches of earlier compiles, so their collectible load contexts can unload.
    /// </summary>
    public void Collect()
    {
        RemoteRenderer.ClearCache();

        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
    }

    /// <summary>
    /// Shows the unsaved source on every canvas of the file; a compile error throws.
    /// </summary>
    public async Task Render(string fileName, string source, bool layout)
    {
        await DispatchWhenReadyToRender(fileName, async server =>
        {
            var type = await server.Compile(fileName, source);

            foreach (var canvas in canvases.Values.Where(canvas => canvas.FileName == fileName))
            {
                await server.Route(canvas.Router, type, layout);
            }
        });
    }

    /// <summary>
    /// The full names of the project's layouts: its types that are LayoutComponentBase.
    /// </summary>
    public Task<IEnumerable<string>> Layouts(string fileName)
    {
        var compilation = ServerOf(fileName).Context.Compilation;
        var layout = compilation.GetTypeByMetadataName("Microsoft.AspNetCore.Components.LayoutComponentBase");
        var layouts = compilation.GetSymbolsWithName(name => true, SymbolFilter.Type).OfType<ITypeSymbol>()
            .Where(type => compilation.ClassifyConversion(type, layout).IsImplicit)
            .Select(type => type.ToDisplayString());

        return Task.FromResult<IEnumerable<string>>(layouts.ToList());
    }
}
