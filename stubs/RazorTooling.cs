// Stand-in for the Razor editor tooling (TagHelperFactsService, RazorHtmlFactsService,
// DefaultRazorCompletionFactsService, BoundAttributeDescriptionInfo, TypeNameStringResolver) that
// no package serves for Razor 6.0.36. Written from the callers in QuickInfoProviderService and
// CompletionProviderService; it works on RazorSyntaxNode, a wrapper of Razor's internal syntax nodes.
using Microsoft.AspNetCore.Razor.Language;

namespace Radzen.Server
{
    // Filled by the code editor issue (6).
    public class RazorSyntaxNode
    {
        public RazorSyntaxNode Parent => throw new NotImplementedException();
        public RazorTextSpan Span => throw new NotImplementedException();
        public string Content => throw new NotImplementedException();
        public RazorSyntaxNode Name => throw new NotImplementedException();
        public bool Is(string syntaxKindName) => throw new NotImplementedException();
        public string GetContent() => throw new NotImplementedException();
        public IEnumerable<RazorSyntaxNode> Ancestors() => throw new NotImplementedException();
        public RazorSyntaxNode LocateOwner(SourceChange change) => throw new NotImplementedException();
    }

    public static class RazorSyntaxTreeExtensions
    {
        public static RazorSyntaxNode Root(this RazorSyntaxTree tree) => throw new NotImplementedException();
    }

    public class TagHelperFactsService
    {
        public (string tagName, bool includeNameInParent) GetNearestAncestorTagInfo(IEnumerable<RazorSyntaxNode> ancestors) => throw new NotImplementedException();
        public IEnumerable<KeyValuePair<string, string>> StringifyAttributes(IEnumerable<RazorSyntaxNode> attributes) => throw new NotImplementedException();
        public TagHelperBinding GetTagHelperBinding(TagHelperDocumentContext documentContext, string tagName, IEnumerable<KeyValuePair<string, string>> attributes, string parentTag, bool parentIsTagHelper) => throw new NotImplementedException();
        public IEnumerable<BoundAttributeDescriptor> GetBoundTagHelperAttributes(TagHelperDocumentContext documentContext, string attributeName, TagHelperBinding binding) => throw new NotImplementedException();
    }

    public class RazorHtmlFactsService
    {
        public bool TryGetElementInfo(RazorSyntaxNode element, out RazorSyntaxNode containingTagNameToken, out IEnumerable<RazorSyntaxNode> attributeNodes) => throw new NotImplementedException();
        public bool TryGetAttributeInfo(RazorSyntaxNode attribute, out RazorSyntaxNode containingTagNameToken, out RazorTextSpan prefixLocation, out string selectedAttributeName, out RazorTextSpan selectedAttributeNameLocation, out IEnumerable<RazorSyntaxNode> attributeNodes) => throw new NotImplementedException();
    }

    public class RazorCompletionItem
    {
        public string InsertText { get; set; }
        public CompletionItem ToCompletionItem() => throw new NotImplementedException();
    }

    public class DefaultRazorCompletionFactsService
    {
        public IReadOnlyList<RazorCompletionItem> GetCompletionItems(RazorSyntaxTree syntaxTree, TagHelperDocumentContext tagHelperDocumentContext, SourceSpan location) => throw new NotImplementedException();
    }

    public class BoundAttributeDescriptionInfo
    {
        public static BoundAttributeDescriptionInfo From(BoundAttributeDescriptor descriptor, bool isIndexer, string parentTagHelperTypeName) => throw new NotImplementedException();
        public string ReturnTypeName { get; set; }
        public string TypeName { get; set; }
        public string PropertyName { get; set; }
        public string Documentation { get; set; }
    }

    public static class TypeNameStringResolver
    {
        public static bool TryGetSimpleName(string typeName, out string resolvedName) => throw new NotImplementedException();
    }
}
