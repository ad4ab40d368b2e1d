/*
 * Rewrites a Razor component document's intermediate tree as an optimization pass. It first gives
 * empty container components placeholder content. It then serializes components, markup elements,
 * text and expressions, each identified by a path of child indexes from the primary method. Each
 * serialized node is bracketed by comment markers that carry either JSON or just its path, and
 * text and expression nodes are moved into spans. Finally, every component loses some attributes,
 * goes through its custom renderer if it has one, and is optionally wrapped in an error boundary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Razor.Language;
using Microsoft.AspNetCore.Razor.Language.CodeGeneration;
using Microsoft.AspNetCore.Razor.Language.Components;
using Microsoft.AspNetCore.Razor.Language.Extensions;
using Microsoft.AspNetCore.Razor.Language.Intermediate;
using Radzen.Design;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis;
using System.Text.Json.Nodes;
using System.Linq.Expressions;
using System.Reflection;
using System.Dynamic;

namespace Radzen.Server
{
    /// <summary>
    /// Adds object serialization
    /// </summary>
    public class InjectMetadataFeature : IntermediateNodePassBase, IRazorOptimizationPass
    {
        /// <summary>
        /// Handed to each custom renderer just before that renderer runs.
        /// </summary>
        private readonly IDesignTimeContext context;

        /// <summary>
        /// Inferer
        /// </summary>
        public Func<string, ITypeSymbol> Infer { get; set; }

        /// <inheritdoc />
        public override int Order => 49;

        /// <summary>
        /// Creates infer function
        /// </summary>
        /// <param name="factory"></param>
        /// <returns></returns>
        public static Func<string, ITypeSymbol> CreateInfer(Func<(CSharpCompilation, RazorCodeDocument, SyntaxTree)> factory)
        {
            // The factory is called on every inference, so each lookup uses the compilation and
            // syntax tree the factory returns at that moment; the code document it returns is
            // ignored.
            return (value) => {
                var (compilation, codeDocument, tree) = factory();
                return Analyzer.Infer(compilation, tree, value);
            };
        }

        /// <summary>
        /// Whether components are wrapped in an error boundary
        /// </summary>
        public bool WrapWithErrorBoundary { get; set; } = true;

        /// <summary>
        /// Creates a new instance
        /// </summary>
        public InjectMetadataFeature(IDesignTimeContext context)
        {
            this.context = context;
        }

        /// <inheritdoc />
        protected override void ExecuteCore(RazorCodeDocument codeDocument, DocumentIntermediateNode documentNode)
        {
            var components = documentNode.FindDescendantReferences<ComponentIntermediateNode>();
            // The primary method is the root of every path computed by ComputePath.
            var method = documentNode.FindPrimaryMethod();

            // The full source text is copied into a string that Visitor.Serialize receives for
            // every node.
            var source = new char[codeDocument.Source.Length];
            codeDocument.Source.CopyTo(0, source, 0, source.Length);
            var text = new string(source);

            // json maps each serialized node reference to its path and optional JSON; visited
            // holds path strings that Serialize checks before producing JSON.
            var json = new Dictionary<IntermediateNodeReference, CacheData>();
            var visited = new HashSet<string>();

            foreach (var component in components)
            {
                if (component.Node is not ComponentIntermediateNode c)
                {
                    continue;
                }

                // Only components that have a ChildContent parameter and that AssemblyMetadata
                // marks as containers for it are considered for a placeholder.
                if (!c.Component.BoundAttributes.Any(a => a.Name == "ChildContent"))
                {
                    continue;
                }

                var isContainer = AssemblyMetadata.IsContainer(c.Component.AssemblyName, c.TypeName, "ChildContent");

                if (!isContainer)
                {
                    continue;
                }

                var childContent = c.Children.OfType<ComponentChildContentIntermediateNode>().FirstOrDefault(c => c.AttributeName == "ChildContent");

                // A container with no ChildContent block, or with an empty one, gets content from
                // RadzenPlaceholderInstantiator.
                if (childContent is null || !childContent.Children.Any())
                {
                    RadzenPlaceholderInstantiator.InstantiateIn(c);
                }
            }

            // Collected again after the placeholders are inserted, so later steps see the tree as
            // changed by them.
            components = documentNode.FindDescendantReferences<ComponentIntermediateNode>();

            var markdownComponents = components.Where(c => c.Node is ComponentIntermediateNode n && n.TagName == "RadzenMarkdown").Select(c => c.Node as ComponentIntermediateNode).ToList();

            // Components are serialized in reverse of the order FindDescendantReferences returns
            // them; hidden components get no markers.
            foreach (var component in components.Reverse())
            {
                var c = component.Node as ComponentIntermediateNode;

                if (AssemblyMetadata.IsComponentHidden(c.Component.AssemblyName, c.TypeName))
                {
                    continue;
                }

                Serialize(method, component, text, json, visited);
            }

            foreach (var element in documentNode.FindDescendantReferences<MarkupElementIntermediateNode>())
            {
                // Style elements and any element inside a RadzenMarkdown component are left
                // unserialized.
                if (element.Node is MarkupElementIntermediateNode m && (m.TagName == "style" || markdownComponents.Any(markdown => Contains(markdown, element.Node))))
                {
                    continue;
                }

                Serialize(method, element, text, json, visited);
            }

            var texts = documentNode.FindDescendantReferences<HtmlContentIntermediateNode>().Where(text => Visitor.Serializable(text.Node));

            foreach (var content in texts)
            {
                // Only text that sits directly in the method body, in a child content block or in
                // a markup element is serialized.
                if (content.Parent is not MethodDeclarationIntermediateNode &&
                    content.Parent is not ComponentChildContentIntermediateNode &&
                    content.Parent is not MarkupElementIntermediateNode)
                {
                    continue;
                }

                if (content.Parent is MarkupElementIntermediateNode m && m.TagName == "style")
                {
                    continue;
                }

                if (markdownComponents.Any(markdown => Contains(markdown, content.Node)))
                {
                    continue;
                }

                Serialize(method, content, text, json, visited);
            }

            var expressions = documentNode.FindDescendantReferences<CSharpExpressionIntermediateNode>();

            foreach (var expression in expressions)
            {
                if (expression.Parent is not MethodDeclarationIntermediateNode &&
                    expression.Parent is not ComponentChildContentIntermediateNode &&
                    expression.Parent is not MarkupElementIntermediateNode)
                {
                    continue;
                }

                Serialize(method, expression, text, json, visited);
            }

            // Example: a node with path "0,2" and no JSON gets the start marker
            // <!--Radzen:{"path":[0,2]}-->; every node also gets the end marker <!--Radzen-->
            // after it.
            foreach (var serialized in json)
            {
                var reference = serialized.Key;
                var result = serialized.Value.Json;
                var path = serialized.Value.Path;

                if (result == null)
                {
                    reference.InsertBefore(new MarkupBlockIntermediateNode() { Content = "<!--Radzen:{\"path\":[" + path + "]}-->" });
                }
                else
                {
                    reference.InsertBefore(new MarkupBlockIntermediateNode() { Content = "<!--Radzen:" + result + "-->" });
                }

                reference.InsertAfter(new MarkupBlockIntermediateNode() { Content = "<!--Radzen-->" });

                // The markers stay as siblings, so after the replacement they surround the new
                // span holding the text or expression; an expression inside a style element keeps
                // its markers but is not wrapped.
                if (reference.Node is HtmlContentIntermediateNode || reference.Node is CSharpExpressionIntermediateNode)
                {
                    if (reference.Parent is MarkupElementIntermediateNode m && m.TagName == "style")
                    {
                        continue;
                    }

                    var span = new MarkupElementIntermediateNode() { TagName = "span" };

                    span.Children.Add(reference.Node);

                    reference.Replace(span);
                }
            }

            foreach (var component in components)
            {
                var reference = component;

                var c = reference.Node as ComponentIntermediateNode;

                var isRadzen = c.TypeName.StartsWith("Radzen");

                // Visible is removed from Radzen components whose tag ends in "Item" or that are
                // not hidden.
                if (isRadzen && (c.TagName.EndsWith("Item") || !AssemblyMetadata.IsComponentHidden(c.Component.AssemblyName, c.TypeName)))
                {
                    var visible = c.Attributes.FirstOrDefault(a => a.AttributeName == "Visible");

                    if (visible is not null)
                    {
                        c.Children.Remove(visible);
                    }
                }

                if (isRadzen)
                {
                    // Attributes whose type name contains "Action" are removed from every Radzen
                    // component.
                    foreach (var attribute in c.Attributes.Where(a => a.TypeName?.Contains("Action") ?? false).ToList())
                    {
                        c.Children.Remove(attribute);
                    }
                }

                // Directive attributes with a colon in their name are removed from every
                // component.
                foreach (var directive in c.Children.OfType<TagHelperDirectiveAttributeIntermediateNode>().Where(a => a.AttributeName.Contains(':')).ToList())
                {
                    c.Children.Remove(directive);
                }

                var renderer = AssemblyMetadata.GetRenderer(c.Component.AssemblyName, c.TypeName);

                if (renderer != null)
                {
                    renderer.Context = context;

                    // A renderer may return a different reference, so the node is read again
                    // below; if it is no longer a component, it is not wrapped.
                    reference = renderer.Render(reference, c);
                }

                c = reference.Node as ComponentIntermediateNode;

                if (WrapWithErrorBoundary && c != null)
                {
                    var replacement = ComponentRenderer.WrapInErrorBoundary(c);

                    reference.Replace(replacement);
                }
            }
        }

        /// <summary>
        /// Records a cache entry before the visited check, so a node whose path is already in
        /// visited still gets markers, but with its path only.
        /// </summary>
        private void Serialize(IntermediateNode parent, IntermediateNodeReference node, string source, 
            IDictionary<IntermediateNodeReference, CacheData> json, 
            ISet<string> visited)
        {
            var path = ComputePath(parent, node.Node);
            // A Stack enumerates from the last push, so Reverse gives root-to-node order: pushes 1
            // then 3 enumerate as 3,1 and serialize as "1,3".
            var serialized = string.Join(",", path.Reverse());

            var cacheData = new CacheData { Path = serialized };

            json[node] = cacheData;

            if (visited.Contains(serialized))
            {
                return;
            }
        
            cacheData.Json = Visitor.Serialize(Infer, node.Node, source, path, visited);
        }

        /// <summary>
        /// Depth-first search by reference identity over parent and all its descendants.
        /// </summary>
        private static bool Contains(IntermediateNode parent, IntermediateNode node)
        {
            if (parent == node)
            {
                return true;
            }

            foreach (var child in parent.Children)
            {
                if (Contains(child, node))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The stack is empty if the node is not found under parent.
        /// </summary>
        private static Stack<int> ComputePath(IntermediateNode parent, IntermediateNode node)
        {
            var stack = new Stack<int>();

            Traverse(parent, node, stack);

            return stack;
        }

        /// <summary>
        /// Child content, attributes, type arguments, reference captures and directive attributes
        /// count as children in addition to what Visitor.Serializable accepts; this filter decides
        /// which children the path indexes count.
        /// </summary>
        private static bool SerializableNode(IntermediateNode node)
        {
            if (node is ComponentChildContentIntermediateNode || node is ComponentAttributeIntermediateNode || node is ComponentTypeArgumentIntermediateNode || node is ReferenceCaptureIntermediateNode || node is TagHelperDirectiveAttributeIntermediateNode)
            {
                return true;
            }

            return  Visitor.Serializable(node);
        }

        /// <summary>
        /// Searches depth-first and leaves the path to the node on the stack when it returns true.
        /// </summary>
        private static bool Traverse(IntermediateNode parent, IntermediateNode node, Stack<int> path)
        {
            if (parent == node)
            {
                return true;
            }

            IList<IntermediateNode> children;

            // When Visitor.TryGetPath accepts the parent, the search continues inside its first
            // child content block instead of among its children, keeping the path as it stands
            // after that call.
            if (Visitor.TryGetPath(parent, path))
            {
                var container = parent.Children.OfType<ComponentChildContentIntermediateNode>().FirstOrDefault();

                if (container is not null)
                {
                    var currentPath = path.ToList();
                    path.Clear();

                    foreach (var item in currentPath.AsEnumerable().Reverse())
                    {
                        path.Push(item);
                    }

                    return Traverse(container, node, path);
                }
            }

            // Indexes are positions in Visitor.Sort's order among the filtered children, not
            // positions in parent.Children.
            children = Visitor.Sort(parent.Children.Where(SerializableNode));

            for (var i = 0; i < children.Count; i++)
            {
                // Add reference to each child node in the serialized document
                path.Push(i);

                if (Traverse(children[i], node, path))
                {
                    return true;
                }

                // Popping when the subtree misses keeps the stack holding only the route to the
                // current parent.
                path.Pop();
            }
 
            return false;
        }

        private class CacheData
        {
            /// <summary>
            /// Comma-joined child indexes from the primary method to the node.
            /// </summary>
            public string Path { get; set; }
            /// <summary>
            /// Left null when the path was already in visited, so only the path is emitted.
            /// </summary>
            public string Json { get; set; }
        }
    }
}
