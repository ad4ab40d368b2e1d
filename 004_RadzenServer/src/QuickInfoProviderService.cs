/*
 * Builds Markdown hover text for a cursor position given as a 1-based line and column. For a Razor
 * document it converts that position to an absolute offset and tries to map it into the generated
 * C#. If that fails, it reads the Razor syntax tree and describes the tag helper element or bound
 * attribute under the cursor from its XML summary. If the mapping succeeds, or when no Razor
 * document is passed and the request's own source is used, it puts the C# text into the project's
 * matching document and asks Roslyn's QuickInfoService. The returned sections are then rendered
 * with the description first, the documentation second and the rest after them. The static helpers
 * extract and clean summary XML and cache a SourceText in a document's Items.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using Microsoft.AspNetCore.Razor.Language;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.QuickInfo;
using Microsoft.CodeAnalysis.Razor;
using Microsoft.CodeAnalysis.Text;
using Radzen.Design;

namespace Radzen.Server;

public class QuickInfoProviderService
{
    /// <summary>
    /// Section kind string compared against QuickInfoSection.Kind, so that nullability sections are
    /// rendered in italics.
    /// </summary>
    private const string NullabilityAnalysis = "NullabilityAnalysis";
    /// <summary>
    /// Key compared by reference identity, so only code holding this object can read or write the
    /// cached entry.
    /// </summary>
    private static readonly object s_sourceTextKey = new object();

    /// <summary>
    /// Builds the SourceText for a Razor document's source once and stores it in the document's
    /// Items, so repeated calls return the same instance.
    /// </summary>
    public static SourceText GetSourceText(RazorCodeDocument document)
    {
        if (document == null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        // A non-null item here is the SourceText stored by an earlier call for this same document.
        var cachedSourceText = document.Items[s_sourceTextKey];
        if (cachedSourceText != null)
        {
            return (SourceText)cachedSourceText;
        }

        // SourceText.From(Stream) doesn't work correctly in .NET Core 2.1. To fix this, I have
        // to copy our array of content into SourceText.From(string).
        var source = document.Source;
        var text = new char[source.Length];
        source.CopyTo(0, text, 0, source.Length);
        var rawText = new string(text);

        var sourceText = SourceText.From(rawText);
        // Cached so that later calls skip the character copy.
        document.Items[s_sourceTextKey] = sourceText;

        return sourceText;
    }

    /// <summary>
    /// Turns an absolute position into a zero-based line index and a column offset within that
    /// line. For example, if the line holding position 45 starts at 40, the offset is 5.
    /// </summary>
    public static void GetLineAndOffset(SourceText source, int position, out int lineNumber, out int offset)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        var lineSpan = source.Lines.GetLineFromPosition(position);
        lineNumber = lineSpan.LineNumber;
        offset = position - lineSpan.Start;
    }


    /// <summary>
    /// Returns true with the trimmed text between the first opening and the first closing summary
    /// tag, so "&lt;summary&gt; Shows a list. &lt;/summary&gt;" yields "Shows a list.". Null or
    /// empty input returns false with a null summary.
    /// </summary>
    internal static bool TryExtractSummary(string documentation, out string summary)
    {
        if (documentation == null || documentation == string.Empty)
        {
            summary = null; // Initialize the out parameter
            return false;
        }

        // Trimmed first so that the StartsWith and EndsWith tests below see the first and last
        // non-space characters.
        documentation = documentation.Trim();

        // Extract the content between <summary> and </summary>        
        int summaryStartIndex = documentation.IndexOf("<summary>", StringComparison.OrdinalIgnoreCase);
        int summaryEndIndex = documentation.IndexOf("</summary>", StringComparison.OrdinalIgnoreCase);

        if (summaryStartIndex == -1 || summaryEndIndex == -1)
        {
            // Text with neither a leading '<' nor a trailing '>' is taken whole as the summary, so
            // "Gets the value." returns true, while "<remarks>x</remarks>" returns false.
            if (!documentation.StartsWith("<", StringComparison.Ordinal) && !documentation.EndsWith(">", StringComparison.Ordinal))
            {
                summary = documentation;
                return true;
            }

            summary = null;

            return false;
        }

        // The content starts right after the opening tag and runs up to the start of the closing
        // tag.
        int contentStartIndex = summaryStartIndex + "<summary>".Length;
        int contentLength = summaryEndIndex - contentStartIndex;

        summary = documentation.Substring(contentStartIndex, contentLength).Trim();

        return true;
    }

    /// <summary>
    /// Turns a documentation cref id into display text by dropping its one-letter kind prefix and
    /// separator. Type, method and property ids are passed through Template.Class, and the others
    /// are returned as is, so "N:System.Text" gives "System.Text". Input shorter than two
    /// characters gives an empty string.
    /// </summary>
    internal static string ReduceCrefValue(string value)
    {
        if (value.Length < 2)
        {
            return string.Empty;
        }

        var typePrefix = value[0];
        // The second character is assumed to be the separator and is dropped without being
        // checked.
        value = value.Substring(2);

        switch (typePrefix)
        {
            case 'N':
                return value; // Namespace

            case 'T':
                return Template.Class(value); // Type

            case 'M':
                return Template.Class(value); // Method

            case 'P':
                return Template.Class(value); // Property

            case 'F':
                return value; // Field

            case 'E':
                return value; // Event

            default:
                return value; // Unknown type prefix, return the original value without the prefix
        }
    }

    /// <summary>
    /// Replaces see and seealso cref tags with backtick-quoted names built by ReduceCrefValue, then
    /// trims every line.
    /// </summary>
    internal static string CleanSummaryContent(string summaryContent)
    {
        // Trim leading and trailing whitespaces from the summary content
        summaryContent = summaryContent.Trim();

        // Find all <see> and <seealso> tags within the summary content
        MatchCollection matches = Regex.Matches(summaryContent, @"<(?:see|seealso)[\s]+cref=""(?<content>[^"">]+)""[^>]*>");

        // The matches are copied into a list so they can be walked by index from the last one to
        // the first.
        var successfulMatches = new System.Collections.Generic.List<Match>();

        foreach (Match match in matches)
        {
            if (match.Success)
            {
                successfulMatches.Add(match);
            }
        }

        var replacedSummary = new StringBuilder();
        replacedSummary.Append(summaryContent);

        // Replacing from the end keeps the Index of every match still waiting valid, because those
        // matches lie earlier in the text and are not shifted by later length changes.
        for (int i = successfulMatches.Count - 1; i >= 0; i--)
        {
            var match = successfulMatches[i];

            if (match.Success)
            {
                // Extract the entire value from the match
                var entireValue = match.Groups["content"].Value;
                entireValue = ReduceCrefValue(entireValue);

                // Replace the { and } characters with < and >
                entireValue = entireValue.Replace("{", "<").Replace("}", ">");

                // Replace the matched <see></see> or <seealso></seealso> tag with the entire value
                replacedSummary.Remove(match.Index, match.Length);
                // Backticks make the name an inline code span in the Markdown.
                replacedSummary.Insert(match.Index, $"`{entireValue}`");
            }
        }

        // Trim leading and trailing whitespaces from each line of the replaced summary
        var lines =
            replacedSummary.ToString().Split(['\n'], StringSplitOptions.None)
                .Select(line => line.Trim());

        // The text is split only on '\n', and Trim removes any '\r' left before it, so the lines
        // are rejoined with the platform line break.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Request line and column are 1-based. The returned Markdown stays null when nothing is found.
    /// The project must contain a document whose FilePath equals request.FileName.
    /// </summary>
    public async Task<QuickInfoResponse> GetQuickInfo(RazorCodeDocument document,
        Project project, SignatureRequest request)
    {
        var absoluteIndex = 0;

        var result = new QuickInfoResponse();

        SourceText csharpSourceText;
        Document srcDocument;
        QuickInfoItem quickInfo;

        if (document != null)
        {
            var csharpDocument = document.GetCSharpDocument();
            for (var i = 0; i < request.Line - 1; i++)
            {
                absoluteIndex += document.Source.Lines.GetLineLength(i);
            }

            var column = request.Column - 1;

            absoluteIndex += column;


            // When the offset has no C# counterpart, the hover is built from the Razor syntax tree
            // and the method returns without consulting Roslyn.
            if (!CompletionProviderService.TryMapToProjectedDocumentPosition(document, absoluteIndex,
                    out var projectedIndex))
            {
                var syntaxTree = document.GetSyntaxTree();

                // This zero-length change is used only to ask LocateOwner which syntax node owns
                // the cursor position.
                var change = new SourceChange(absoluteIndex, length: 0, newText: string.Empty);

                var owner = syntaxTree.Root().LocateOwner(change);

                if (owner != null)
                {
                    var ancestors = owner.Ancestors();

                    // Both the element lookup and the attribute lookup begin at the owner's
                    // parent.
                    var start = owner.Parent;

                    var tagHelperFacts = new TagHelperFactsService();
                    // The nearest ancestor tag's name and flag are passed to each tag helper
                    // binding as the parent context.
                    var (tagName, includeNameInParent) = tagHelperFacts.GetNearestAncestorTagInfo(ancestors);

                    var razorFacts = new RazorHtmlFactsService();

                    TagHelperDocumentContext tagHelperContext = document.GetTagHelperContext();
                    // The element case applies only when the cursor lies on the tag name token
                    // itself.
                    if (razorFacts.TryGetElementInfo(start,
                            out var containingTagNameToken, out var attributes) &&
                            containingTagNameToken.Span.IntersectsWith(absoluteIndex))
                    {
                        var stringifiedAttributes = tagHelperFacts.StringifyAttributes(attributes);

                        var tagHelperBinding = tagHelperFacts.GetTagHelperBinding(tagHelperContext,
                            containingTagNameToken.Content,
                            stringifiedAttributes,
                            tagName,
                            includeNameInParent);

                        if (tagHelperBinding != null)
                        {
                            // Only the first matching descriptor is described.
                            var descriptor = tagHelperBinding.Descriptors.FirstOrDefault();

                            if (descriptor != null)
                            {
                                var sb = new StringBuilder();

                                // The layout is a bold component name, a blank line, a horizontal
                                // rule, then the cleaned summary when one exists.
                                sb.AppendLine($"**{Template.Class(descriptor.DisplayName)}**");
                                sb.AppendLine();

                                sb.AppendLine("---");

                                if (TryExtractSummary(descriptor.Documentation, out string summary))
                                {
                                    sb.AppendLine(CleanSummaryContent(summary));
                                }

                                sb.AppendLine();

                                result.Markdown = sb.ToString();
                            }
                        }
                    }

                    // This check runs even when the element case matched, and if it produces text
                    // it overwrites result.Markdown.
                    if (razorFacts.TryGetAttributeInfo(start,
                            out containingTagNameToken,
                            out var prefixLocation,
                            out var selectedAttributeName,
                            out var selectedAttributeNameLocation,
                            out attributes))
                    {
                        // The hover is shown only while the cursor is inside the attribute's name,
                        // not its value.
                        if (selectedAttributeNameLocation?.IntersectsWith(absoluteIndex) == true)
                        {
                            var stringifiedAttributes = tagHelperFacts.StringifyAttributes(attributes);

                            var tagHelperBinding = tagHelperFacts.GetTagHelperBinding(tagHelperContext,
                                containingTagNameToken.Content,
                                stringifiedAttributes,
                                tagName,
                                includeNameInParent);

                            if (tagHelperBinding != null)
                            {
                                // Picks the attribute whose span contains the cursor.
                                var selectedAttribute = attributes.First(a =>
                                    a.Span.IntersectsWith(absoluteIndex));

                                // For these three syntax kinds the node is narrowed to its Name,
                                // so GetContent below reads only the attribute name.
                                if (selectedAttribute.Is("MarkupTagHelperAttributeSyntax"))
                                {
                                    selectedAttribute = selectedAttribute.Name;
                                }
                                else if (selectedAttribute.Is("MarkupMinimizedTagHelperAttributeSyntax"))
                                {
                                    selectedAttribute = selectedAttribute.Name;
                                }
                                else if (selectedAttribute.Is("MarkupTagHelperDirectiveAttributeSyntax"))
                                {
                                    selectedAttribute = selectedAttribute.Name;
                                }

                                var boundAttributes = tagHelperFacts.GetBoundTagHelperAttributes(tagHelperContext,
                                    selectedAttributeName,
                                    tagHelperBinding);

                                var attributeName = selectedAttribute.GetContent();

                                // Directive attributes get an '@' prefix, so "bind" becomes
                                // "@bind", before the indexer check.
                                if (selectedAttribute.Parent.Is("MarkupTagHelperDirectiveAttribute") ||
                                    selectedAttribute.Parent.Is("MarkupMinimizedTagHelperDirectiveAttribute"))
                                {
                                    attributeName = "@" + attributeName;
                                }

                                // Only the first bound attribute is used, and the result of the
                                // indexer check is passed along as the case-sensitivity flag.
                                var attributeInfo = boundAttributes
                                    .Select(boundAttribute =>
                                    {
                                        var htmlCaseSensitive =
                                            TagHelperMatchingConventions.SatisfiesBoundAttributeIndexer(attributeName, boundAttribute);
                                        return BoundAttributeDescriptionInfo.From(boundAttribute, htmlCaseSensitive,
                                            tagName);
                                    })
                                    .FirstOrDefault();

                                if (attributeInfo != null)
                                {
                                    // Falls back to the full return type name when no simple name
                                    // can be derived.
                                    if (!TypeNameStringResolver.TryGetSimpleName(
                                            attributeInfo.ReturnTypeName,
                                            out var simpleTypeName))
                                    {
                                        simpleTypeName = attributeInfo.ReturnTypeName;
                                    }

                                    var sb = new StringBuilder();

                                    // Heading of the form "**Type** Owner.**Property**", followed
                                    // by a rule and the cleaned summary.
                                    sb.AppendLine($"**{Template.Class(simpleTypeName)}** {Template.Class(attributeInfo.TypeName)}.**{attributeInfo.PropertyName}**");
                                    sb.AppendLine();

                                    sb.AppendLine("---");

                                    if (TryExtractSummary(attributeInfo.Documentation, out string summary))
                                    {
                                        sb.AppendLine(CleanSummaryContent(summary));
                                    }

                                    sb.AppendLine();

                                    result.Markdown = sb.ToString();
                                }
                            } 
                        }
                    }
                }

                return result;
            }

            // The cursor is in C# code, so the rest of the method works on the generated code and
            // the mapped offset.
            absoluteIndex = projectedIndex; // Map to generated document

            csharpSourceText = SourceText.From(csharpDocument.GeneratedCode);
        }
        else
        {
            // Without a Razor document, request.Source is the C# text, and the 1-based line and
            // column become a zero-based LinePosition.
            var linePosition = new LinePosition(request.Line - 1, request.Column - 1);

            csharpSourceText = SourceText.From(request.Source);

            absoluteIndex = csharpSourceText.Lines.GetPosition(linePosition);
        }

        srcDocument = project.Documents.FirstOrDefault(document => document.FilePath == request.FileName);
        // WithText returns a new Document, so the project itself is left unchanged while Roslyn
        // analyzes the substituted text.
        srcDocument = srcDocument.WithText(csharpSourceText);

        // CancellationToken.None means this lookup cannot be cancelled.
        quickInfo = await QuickInfoService.GetService(srcDocument).GetQuickInfoAsync(srcDocument, absoluteIndex, CancellationToken.None);

        if (quickInfo == null)
        {
            return result;
        }

        var finalTextBuilder = new StringBuilder();
        // Starts as true so that no blank line is inserted before the first section.
        var lastSectionHadLineBreak = true;

        // Description and then documentation are written first, whatever their position in
        // Sections.
        var descriptionSection = quickInfo.Sections.FirstOrDefault(s => s.Kind == QuickInfoSectionKinds.Description);
        if (descriptionSection != null)
        {
            AppendSection(descriptionSection, MarkdownFormat.AllTextAsCSharp);
        }

        var documentationSection = quickInfo.Sections.FirstOrDefault(s => s.Kind == QuickInfoSectionKinds.DocumentationComments);
        if (documentationSection != null)
        {
            AppendSection(documentationSection, MarkdownFormat.Default);
        }

        // The remaining sections keep their original order, each with a format chosen by its kind.
        foreach (var section in quickInfo.Sections)
        {
            if (section.Kind == QuickInfoSectionKinds.TypeParameters)
            {
                AppendSection(section, MarkdownFormat.AllTextAsCSharp);
            }
            else if (section.Kind == QuickInfoSectionKinds.AnonymousTypes)
            {
                AppendSection(section, MarkdownFormat.FirstLineDefaultRestCSharp);
            }
            else if(section.Kind == NullabilityAnalysis)
            {
                AppendSection(section, MarkdownFormat.Italicize);
            }
            else if (section.Kind == QuickInfoSectionKinds.Description ||
                     section.Kind == QuickInfoSectionKinds.DocumentationComments)
            {
                // Already handled it above, during "special ordering".
                continue;
            }
            else
            {
                AppendSection(section, MarkdownFormat.Default);
            }
        }


        // Trim removes the line breaks left at the start and end by the section rendering.
        result.Markdown = finalTextBuilder.ToString().Trim();

        return result;

        // Shares finalTextBuilder and lastSectionHadLineBreak with the enclosing method. It adds a
        // blank line between sections unless the previous one ended with a line break or this one
        // starts with one, and the rendering call updates the flag for the next section.
        void AppendSection(QuickInfoSection section, MarkdownFormat markdownFormat)
        {
            if (!lastSectionHadLineBreak && !Markdown.StartsWithNewline(section.TaggedParts))
            {
                finalTextBuilder.Append(Environment.NewLine);
                finalTextBuilder.Append(Environment.NewLine);
            }

            Markdown.TaggedTextToMarkdown(
                            section.TaggedParts,
                            finalTextBuilder,
                            new FormattingOptions(),
                            markdownFormat,
                            out lastSectionHadLineBreak);
        }
    }
}
