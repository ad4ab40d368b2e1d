using Microsoft.AspNetCore.Razor.Language;
using Microsoft.Extensions.Primitives;

namespace Radzen.Server
{
    /// <summary>
    /// The metadata keys that Razor's component passes put on tag helpers and nodes.
    /// </summary>
    public static class ComponentMetadata
    {
        public static class Common
        {
            public const string OriginalAttributeName = "Common.OriginalAttributeName";
        }

        public static class Component
        {
            public const string GenericTypedKey = "Components.GenericTyped";

            public const string TypeParameterKey = "Components.TypeParameter";
        }
    }

    public static class TagHelperMatchingConventions
    {
        /// <summary>
        /// True when the name is longer than the attribute's indexer prefix and starts with it, as
        /// "data-foo" does for the prefix "data-".
        /// </summary>
        public static bool SatisfiesBoundAttributeIndexer(StringSegment name, BoundAttributeDescriptor descriptor)
        {
            return descriptor.IndexerNamePrefix != null &&
                name.Length > descriptor.IndexerNamePrefix.Length &&
                name.StartsWith(descriptor.IndexerNamePrefix, descriptor.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        }
    }
}
