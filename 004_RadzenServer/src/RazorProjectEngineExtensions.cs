/*
 * Builds Razor project engines set up either for component compilation or for templates, and reads
 * the components a built engine finds so they can be serialized to JSON. Component descriptors
 * come from the engine's CompilationTagHelperFeature. FilterDescriptor then drops imports, App,
 * special-kind descriptors, this server's own assemblies, hidden components, and layouts or
 * routable pages, and the remaining descriptors are de-duplicated by name. GetComponentDescriptors
 * and SerializeComponentDescriptors expect an engine that carries a CompilationTagHelperFeature,
 * such as one from CreateProjectEngine or CreateTemplateProjectEngine. FindDefaultLayout
 * separately resolves the type name of a tree's main-layout node against a compilation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Razor.Language;
using Microsoft.AspNetCore.Razor.Language.Intermediate;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Razor;
using Microsoft.CodeAnalysis.Text;
using Microsoft.AspNetCore.Mvc.Razor.Extensions;
using Microsoft.AspNetCore.Razor;
using System.Text;

namespace Radzen.Server;

public static class RazorProjectEngineExtensions
{
    public static IEnumerable<Microsoft.AspNetCore.Razor.Language.TagHelperDescriptor> GetComponentDescriptors(this RazorProjectEngine engine, Microsoft.CodeAnalysis.Compilation compilation)
    {
        // Filters the first CompilationTagHelperFeature's descriptors, then DistinctBy keeps only
        // the first descriptor for each Name, so later descriptors sharing a name are dropped.
        return engine.EngineFeatures.OfType<CompilationTagHelperFeature>().FirstOrDefault().GetDescriptors().Where(descriptor => FilterDescriptor(descriptor, compilation)).DistinctBy(c => c.Name);
    }

    private static bool FilterDescriptor(Microsoft.AspNetCore.Razor.Language.TagHelperDescriptor descriptor, Microsoft.CodeAnalysis.Compilation compilation)
    {
        // The suffix checks below compare against the full type name, so Foo.App is excluded but
        // Foo.MyApp is kept.
        var typeName = descriptor.GetTypeName();

        // && short-circuits, so the compilation lookup in IsLayoutOrPage only runs for descriptors
        // that pass every earlier check.
        return !typeName.EndsWith("._Imports")       &&
                !typeName.EndsWith(".App")          &&
                !descriptor.Metadata.ContainsKey("Components.IsSpecialKind") &&
                descriptor.AssemblyName != "Radzen.Server.Components" &&
                descriptor.AssemblyName != "Radzen.Server" &&
                !AssemblyMetadata.IsComponentHidden(descriptor.AssemblyName, typeName) &&
                !IsLayoutOrPage(typeName, compilation);
    }

    private static bool IsLayoutOrPage(string typeName, Microsoft.CodeAnalysis.Compilation compilation)
    {
        // If either symbol can't be found, the method returns false, so an unresolvable type
        // counts as neither a layout nor a page.
        var derivedSymbol = compilation.FindSymbol(typeName);
        var baseSymbol = compilation.FindSymbol("Microsoft.AspNetCore.Components.LayoutComponentBase");

        if (derivedSymbol != null && baseSymbol != null)
        {
            // An implicit conversion to LayoutComponentBase means the type is or derives from it,
            // so it is treated as a layout.
            var conversion = compilation.ClassifyConversion(derivedSymbol, baseSymbol);

            if (conversion.IsImplicit)
            {
                return true;
            }

            // Any attribute whose class is simply named RouteAttribute, as @page emits, marks a
            // routable page. The namespace is not checked, and this test runs only when
            // LayoutComponentBase was also resolved.
            if (derivedSymbol.GetAttributes().Any(a => a.AttributeClass?.Name == "RouteAttribute"))
            {
                return true;
            }
        }

        return false;
    }

    public static string SerializeComponentDescriptors(this RazorProjectEngine engine, Microsoft.CodeAnalysis.Compilation compilation)
    {
        using var stream = new MemoryStream();
        // UnsafeRelaxedJsonEscaping leaves characters such as < > & and non-ASCII text unescaped
        // in documentation and source strings.
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

        var descriptors = engine.GetComponentDescriptors(compilation);

        writer.WriteStartArray();

        foreach (var descriptor in descriptors)
        {
            writer.WriteStartObject();

            // Removes every angle-bracketed span, so a name such as Grid<TItem> is written as
            // Grid.
            writer.WriteString("name", System.Text.RegularExpressions.Regex.Replace(descriptor.Name, @"<[^>]*>", ""));
            writer.WriteString("documentation", descriptor.Documentation);
            // source and title are emitted only when non-empty, so readers of the JSON must treat
            // both keys as optional.
            var componentDefinition = AssemblyMetadata.FindComponent(descriptor.AssemblyName, descriptor.GetTypeName());
            var source = componentDefinition?.Source;
            if (!string.IsNullOrEmpty(source))
            {
                writer.WriteString("source", source);
            }
            var title = componentDefinition?.Title;
            if (!string.IsNullOrEmpty(title))
            {
                writer.WriteString("title", title);
            }

            // Metadata values are strings, so flags are compared with bool.TrueString ("True").
            // Each bound attribute flagged as a type parameter becomes {"name": ...} inside
            // typeArguments, e.g. TItem.
            if (descriptor.Metadata.TryGetValue("Components.GenericTyped", out var typed) && typed == bool.TrueString)
            {
                writer.WriteStartArray("typeArguments");

                foreach (var property in descriptor.BoundAttributes)
                {
                    if (property.Metadata.TryGetValue("Components.TypeParameter", out var typeParameter) && typeParameter == bool.TrueString)
                    {
                        writer.WriteStartObject();

                        writer.WriteString("name", property.Name);

                        writer.WriteEndObject();
                    }
                }

                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }

        writer.WriteEndArray();

        // Flushing pushes buffered JSON into the stream. Without it, stream.ToArray could return
        // incomplete output.
        writer.Flush();

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static async Task<string> FindDefaultLayout(this Microsoft.CodeAnalysis.SyntaxTree syntaxTree, Microsoft.CodeAnalysis.CSharp.CSharpCompilation compilation)
    {
        // A null node means no main layout was found, and the method returns null.
        var mainLayoutSyntax = (await syntaxTree.GetRootAsync()).FindMainLayout();

        if (mainLayoutSyntax != null)
        {
            // Compilations are immutable, so this creates a new one containing the tree and leaves
            // the passed compilation unchanged. The semantic model needs the tree inside a
            // compilation to bind the node's type.
            var syntaxTreeLoadedIntoCompilation = compilation.AddSyntaxTrees(syntaxTree);
            var semanticModel = syntaxTreeLoadedIntoCompilation.GetSemanticModel(syntaxTree);

            return semanticModel.GetTypeInfo(mainLayoutSyntax).Type?.ToString();
        }

        return null;
    }
    /// <summary>
    /// Component engine: turns off checksums and the related output, adds the injected metadata
    /// feature when one is given, registers compiler features, and discovers tag helpers over the
    /// given metadata references.
    /// </summary>
    public static RazorProjectEngine CreateProjectEngine(this DefaultMetadataReferenceFeature metadataReferenceFeature, InjectMetadataFeature injectMetadata, string rootNamespace, string rootDirectoryPath)
    {
        return RazorProjectEngine.Create(RazorConfiguration.Default, RazorProjectFileSystem.Create(rootDirectoryPath), (builder) =>
        {
            builder.SetRootNamespace(rootNamespace);
            builder.Features.Add(new SuppressChecksum());
            builder.Features.Add(new RemoveRenderModeFeature());
            if (injectMetadata != null)
            {
                builder.Features.Add(injectMetadata);
            }
            CompilerFeatures.Register(builder);
            builder.Features.Add(new CompilationTagHelperFeature());
            builder.Features.Add(metadataReferenceFeature);

            // The pass is found by the end of its ToString text and removed from the builder's
            // features.
            var pass = builder.Features.FirstOrDefault(feature => feature.ToString().EndsWith("ComponentMarkupBlockPass"));
            builder.Features.Remove(pass);
        });
    }

    /// <summary>
    /// Template engine: registers the MVC Razor extensions instead of component compiler features,
    /// and removes the pass whose name ends with CreateNewOnMetadataUpdateAttributePass.
    /// </summary>
    public static RazorProjectEngine CreateTemplateProjectEngine(this DefaultMetadataReferenceFeature metadataReferenceFeature, string rootNamespace, string rootDirectoryPath)
    {
        return RazorProjectEngine.Create(RazorConfiguration.Default, RazorProjectFileSystem.Create(rootDirectoryPath), (builder) =>
        {
            builder.SetRootNamespace(rootNamespace);
            RazorExtensions.Register(builder);
            builder.Features.Add(new CompilationTagHelperFeature());
            builder.Features.Add(metadataReferenceFeature);

            var pass = builder.Features.FirstOrDefault(feature => feature.ToString().EndsWith("CreateNewOnMetadataUpdateAttributePass"));
            builder.Features.Remove(pass);
        });
    }

    /// <summary>
    /// Code-generation options for the component engine: the generated C# gets no checksum, no
    /// metadata attributes and no nullability enforcement.
    /// </summary>
    class SuppressChecksum : IConfigureRazorCodeGenerationOptionsFeature
    {
        public int Order => 0;

        public RazorEngine Engine { get; set; }

        public void Configure(RazorCodeGenerationOptionsBuilder options)
        {
            options.SuppressChecksum = true;
            options.SuppressMetadataAttributes = true;
            options.SuppressNullabilityEnforcement = true;
        }
    }
}
