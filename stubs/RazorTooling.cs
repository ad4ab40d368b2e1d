// Stand-in for the Razor editor tooling (TagHelperFactsService, RazorHtmlFactsService,
// DefaultRazorCompletionFactsService, BoundAttributeDescriptionInfo, TypeNameStringResolver) that
// no package serves for Razor 6.0.36. Written from the callers in QuickInfoProviderService and
// CompletionProviderService; it works on RazorSyntaxNode, a wrapper of Razor's internal syntax nodes.
using System.Collections;
using System.Reflection;
using Microsoft.AspNetCore.Razor.Language;

namespace Radzen.Server
{
    /// <summary>
    /// A node of Razor's internal syntax tree (Microsoft.AspNetCore.Razor.Language.Syntax.SyntaxNode),
    /// reached by reflection like RazorTextSpan.
    /// </summary>
    public class RazorSyntaxNode
    {
        const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        static readonly Assembly Razor = typeof(RazorSyntaxTree).Assembly;
        static readonly MethodInfo LocateOwnerMethod = Razor.GetType("Microsoft.AspNetCore.Razor.Language.Legacy.LegacySyntaxNodeExtensions").GetMethod("LocateOwner", Static);
        static readonly MethodInfo GetContentMethod = Razor.GetType("Microsoft.AspNetCore.Razor.Language.Syntax.SyntaxNodeExtensions").GetMethod("GetContent", Static)
            .MakeGenericMethod(Razor.GetType("Microsoft.AspNetCore.Razor.Language.Syntax.SyntaxNode"));

        private readonly object node;

        public RazorSyntaxNode(object node)
        {
            this.node = node;
        }

        internal static RazorSyntaxNode From(object node) => node == null ? null : new RazorSyntaxNode(node);

        private object Get(string property) => node.GetType().GetProperty(property, Instance)?.GetValue(node);

        private IEnumerable<RazorSyntaxNode> Enumerate(object nodes) => ((IEnumerable)nodes).Cast<object>().Select(From);

        /// <summary>
        /// The child node held by the property of that name (StartTag, Value, Transition, ...), or null.
        /// </summary>
        internal RazorSyntaxNode this[string property] => From(Get(property));

        /// <summary>
        /// The nodes of a list property such as Attributes.
        /// </summary>
        internal IEnumerable<RazorSyntaxNode> List(string property) => Enumerate(Get(property));

        public RazorSyntaxNode Parent => this["Parent"];

        public RazorTextSpan Span => new RazorTextSpan(Get("Span"));

        /// <summary>
        /// A token's text; for other nodes the text of all their tokens.
        /// </summary>
        public string Content => Get("Content") as string ?? GetContent();

        public RazorSyntaxNode Name => this["Name"];

        /// <summary>
        /// True when the node's type (MarkupTagHelperAttributeSyntax) or syntax kind
        /// (MarkupTagHelperDirectiveAttribute) has that name.
        /// </summary>
        public bool Is(string syntaxKindName) => node.GetType().Name == syntaxKindName || Get("Kind").ToString() == syntaxKindName;

        public string GetContent() => (string)GetContentMethod.Invoke(null, [node]);

        public IEnumerable<RazorSyntaxNode> Ancestors() => Enumerate(node.GetType().GetMethod("Ancestors", Instance).Invoke(node, null));

        internal IEnumerable<RazorSyntaxNode> ChildNodes() => Enumerate(node.GetType().GetMethod("ChildNodes", Instance).Invoke(node, null));

        public RazorSyntaxNode LocateOwner(SourceChange change) => From(LocateOwnerMethod.Invoke(null, [node, change]));

        /// <summary>
        /// The deepest node whose span holds the position, taking the earlier node where one ends and
        /// the next starts (the text being typed).
        /// </summary>
        internal RazorSyntaxNode FindNode(int position)
        {
            var child = ChildNodes().FirstOrDefault(c => c.Span.Start <= position && position <= c.Span.End);

            return child == null ? this : child.FindNode(position);
        }

        /// <summary>
        /// An attribute's name as written: "Orders", "@onclick", "@bind-Value:event".
        /// </summary>
        internal string AttributeName => string.Concat(new[] { "Transition", "Name", "Colon", "ParameterName" }.Select(p => this[p]?.GetContent()));

        internal bool IsAttribute => node.GetType().Name.Contains("Attribute") && Name != null;

        internal bool IsStartTag => Is("MarkupStartTagSyntax") || Is("MarkupTagHelperStartTagSyntax");

        internal bool IsElement => Is("MarkupElementSyntax") || Is("MarkupTagHelperElementSyntax");
    }

    public static class RazorSyntaxTreeExtensions
    {
        public static RazorSyntaxNode Root(this RazorSyntaxTree tree) => new RazorSyntaxNode(typeof(RazorSyntaxTree).GetProperty("Root", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(tree));
    }

    /// <summary>
    /// Binds elements and attributes of the syntax tree to the tag helpers (components) of a document.
    /// </summary>
    public class TagHelperFactsService
    {
        static readonly Type Binder = typeof(RazorSyntaxTree).Assembly.GetType("Microsoft.AspNetCore.Razor.Language.TagHelperBinder");

        /// <summary>
        /// The name of the nearest enclosing element and whether it is a tag helper.
        /// </summary>
        public (string tagName, bool includeNameInParent) GetNearestAncestorTagInfo(IEnumerable<RazorSyntaxNode> ancestors)
        {
            var element = ancestors.FirstOrDefault(a => a.IsElement);

            return (element?["StartTag"]?.Name.Content, element?.Is("MarkupTagHelperElementSyntax") == true);
        }

        public IEnumerable<KeyValuePair<string, string>> StringifyAttributes(IEnumerable<RazorSyntaxNode> attributes)
        {
            return attributes.Where(a => a.IsAttribute).Select(a => KeyValuePair.Create(a.AttributeName, a["Value"]?.GetContent() ?? string.Empty)).ToList();
        }

        public TagHelperBinding GetTagHelperBinding(TagHelperDocumentContext documentContext, string tagName, IEnumerable<KeyValuePair<string, string>> attributes, string parentTag, bool parentIsTagHelper)
        {
            // A null documentContext fails here with a NullReferenceException in this stub,
            // whereas the Razor tooling's GetTagHelperBinding throws ArgumentNullException for a
            // null documentContext or attributes. A null TagHelpers list also throws here, where
            // the tooling answers null.
            if (documentContext.TagHelpers.Count == 0 || tagName == null)
            {
                return null;
            }

            var binder = Activator.CreateInstance(Binder, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [documentContext.Prefix, documentContext.TagHelpers], null);

            return (TagHelperBinding)Binder.GetMethod("GetBinding").Invoke(binder, [tagName, attributes.ToList(), parentTag, parentIsTagHelper]);
        }

        /// <summary>
        /// The bound attributes of the binding's tag helpers that the attribute name sets, by name or
        /// by indexer prefix.
        /// </summary>
        public IEnumerable<BoundAttributeDescriptor> GetBoundTagHelperAttributes(TagHelperDocumentContext documentContext, string attributeName, TagHelperBinding binding)
        {
            return binding.Descriptors.SelectMany(descriptor => descriptor.BoundAttributes)
                .Where(attribute => string.Equals(attribute.Name, attributeName, attribute.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase) ||
                    TagHelperMatchingConventions.SatisfiesBoundAttributeIndexer(attributeName, attribute));
        }
    }

    /// <summary>
    /// Reads the tag name and attributes of start tags.
    /// </summary>
    public class RazorHtmlFactsService
    {
        public bool TryGetElementInfo(RazorSyntaxNode element, out RazorSyntaxNode containingTagNameToken, out IEnumerable<RazorSyntaxNode> attributeNodes)
        {
            if (element?.IsStartTag == true)
            {
                containingTagNameToken = element.Name;
                attributeNodes = element.List("Attributes");
                return true;
            }

            containingTagNameToken = null;
            attributeNodes = [];
            return false;
        }

        public bool TryGetAttributeInfo(RazorSyntaxNode attribute, out RazorSyntaxNode containingTagNameToken, out RazorTextSpan prefixLocation, out string selectedAttributeName, out RazorTextSpan selectedAttributeNameLocation, out IEnumerable<RazorSyntaxNode> attributeNodes)
        {
            if (attribute?.IsAttribute == true && TryGetElementInfo(attribute.Parent, out containingTagNameToken, out attributeNodes))
            {
                prefixLocation = attribute["NamePrefix"]?.Span;
                selectedAttributeName = attribute.AttributeName;
                selectedAttributeNameLocation = RazorTextSpan.FromBounds((attribute["Transition"] ?? attribute.Name).Span.Start, (attribute["ParameterName"] ?? attribute.Name).Span.End);
                return true;
            }

            containingTagNameToken = null;
            prefixLocation = null;
            selectedAttributeName = null;
            selectedAttributeNameLocation = null;
            attributeNodes = [];
            return false;
        }
    }

    public enum RazorCompletionItemKind
    {
        Directive,
        DirectiveAttribute,
        TagHelperElement,
        TagHelperAttribute
    }

    public class RazorCompletionItem
    {
        public RazorCompletionItem(string displayText, string insertText, RazorCompletionItemKind kind, string description)
        {
            DisplayText = displayText;
            InsertText = insertText;
            Kind = kind;
            Description = description;
        }

        public string DisplayText { get; }
        public string InsertText { get; set; }
        public RazorCompletionItemKind Kind { get; }
        public string Description { get; }

        public CompletionItem ToCompletionItem() => new CompletionItem
        {
            Label = DisplayText,
            InsertText = InsertText,
            FilterText = DisplayText,
            SortText = DisplayText,
            Documentation = Description,
            Kind = (int)(Kind switch
            {
                RazorCompletionItemKind.Directive => CompletionItemKind.Keyword,
                RazorCompletionItemKind.TagHelperElement => CompletionItemKind.Class,
                RazorCompletionItemKind.DirectiveAttribute => CompletionItemKind.Event,
                _ => CompletionItemKind.Property
            })
        };
    }

    /// <summary>
    /// Razor markup completion: directives after a top-level "@", component tag names in a start
    /// tag's name, and component parameters and directive attributes among a start tag's attributes.
    /// </summary>
    public class DefaultRazorCompletionFactsService
    {
        public IReadOnlyList<RazorCompletionItem> GetCompletionItems(RazorSyntaxTree syntaxTree, TagHelperDocumentContext tagHelperDocumentContext, SourceSpan location)
        {
            var position = location.AbsoluteIndex;
            var owner = syntaxTree.Root().FindNode(position);
            var ancestors = owner.Ancestors().ToList();

            var expression = ancestors.FirstOrDefault(a => a.Is("CSharpImplicitExpressionSyntax"));
            if (expression != null)
            {
                // Directives stand at the document's top level, outside elements and code.
                if (expression.Ancestors().All(a => a.Is("MarkupBlockSyntax") || a.Is("CSharpCodeBlockSyntax") || a.Is("RazorDocumentSyntax")))
                {
                    return syntaxTree.Options.Directives.Select(d => new RazorCompletionItem(d.Directive, d.Directive, RazorCompletionItemKind.Directive, d.Description)).ToList();
                }

                return [];
            }

            var startTag = ancestors.FirstOrDefault(a => a.IsStartTag);
            if (startTag == null)
            {
                return [];
            }

            var name = startTag.Name;
            if (name.Span.Start <= position && position <= name.Span.End || owner.Is("SyntaxToken") && owner.Content == "<" && owner.Span.End == position)
            {
                return tagHelperDocumentContext.TagHelpers
                    .Where(d => !d.Metadata.TryGetValue("Components.NameMatch", out var match) || match != "Components.FullyQualifiedNameMatch")
                    .SelectMany(d => d.TagMatchingRules.Where(r => r.TagName != "*" && r.ParentTag == null).Select(r => new RazorCompletionItem(r.TagName, r.TagName, RazorCompletionItemKind.TagHelperElement, Summary(d.Documentation))))
                    .DistinctBy(item => item.DisplayText)
                    .ToList();
            }

            // A position in an attribute's value or after its name takes no attribute names.
            var attribute = ancestors.FirstOrDefault(a => a.IsAttribute);
            if (position < name.Span.End || attribute != null && position > attribute.Name.Span.End)
            {
                return [];
            }

            var facts = new TagHelperFactsService();
            var attributes = facts.StringifyAttributes(startTag.List("Attributes"));
            var (parentTag, parentIsTagHelper) = facts.GetNearestAncestorTagInfo(startTag.Parent.Ancestors());
            var binding = facts.GetTagHelperBinding(tagHelperDocumentContext, name.Content, attributes, parentTag, parentIsTagHelper);

            var parameters = (binding?.Descriptors ?? []).SelectMany(d => d.BoundAttributes)
                .Select(a => new RazorCompletionItem(a.Name, a.Name, RazorCompletionItemKind.TagHelperAttribute, Summary(a.Documentation)));

            var directiveAttributes = tagHelperDocumentContext.TagHelpers
                .SelectMany(d => d.BoundAttributes)
                .Where(a => a.IsDirectiveAttribute())
                .Select(a => new RazorCompletionItem(a.Name, a.Name.TrimStart('@'), RazorCompletionItemKind.DirectiveAttribute, Summary(a.Documentation)));

            return parameters.Concat(directiveAttributes).DistinctBy(item => item.DisplayText).ToList();
        }

        private static string Summary(string documentation) => QuickInfoProviderService.TryExtractSummary(documentation, out var summary) ? QuickInfoProviderService.CleanSummaryContent(summary) : null;
    }

    /// <summary>
    /// Describes a component parameter for quick info.
    /// </summary>
    public class BoundAttributeDescriptionInfo
    {
        public static BoundAttributeDescriptionInfo From(BoundAttributeDescriptor descriptor, bool isIndexer, string parentTagHelperTypeName) => new BoundAttributeDescriptionInfo
        {
            ReturnTypeName = isIndexer ? descriptor.IndexerTypeName : descriptor.TypeName,
            TypeName = parentTagHelperTypeName,
            PropertyName = descriptor.GetPropertyName(),
            Documentation = descriptor.Documentation
        };

        public string ReturnTypeName { get; set; }
        public string TypeName { get; set; }
        public string PropertyName { get; set; }
        public string Documentation { get; set; }
    }

    /// <summary>
    /// Gives the C# keyword of a built-in type's full name: "System.Int32" is "int".
    /// </summary>
    public static class TypeNameStringResolver
    {
        static readonly Dictionary<string, string> Keywords = new()
        {
            ["System.Boolean"] = "bool", ["System.Byte"] = "byte", ["System.SByte"] = "sbyte", ["System.Char"] = "char",
            ["System.Int16"] = "short", ["System.UInt16"] = "ushort", ["System.Int32"] = "int", ["System.UInt32"] = "uint",
            ["System.Int64"] = "long", ["System.UInt64"] = "ulong", ["System.Single"] = "float", ["System.Double"] = "double",
            ["System.Decimal"] = "decimal", ["System.String"] = "string", ["System.Object"] = "object"
        };

        public static bool TryGetSimpleName(string typeName, out string resolvedName)
        {
            return Keywords.TryGetValue(typeName.Replace("global::", ""), out resolvedName);
        }
    }
}
