/*
 * Provides code completion for C# sources and Razor components on top of Roslyn's
 * CompletionService. Razor input is normalized by ProcessRazorRequest. CompleteRazor then offers
 * Razor directive and tag items and maps the cursor into the generated C# through source mappings,
 * while CompleteCSharp places the cursor in plain C#. Both end in Complete, which calls a
 * non-public GetCompletionsAsync through reflection, drops design-time helper names and stores the
 * Roslyn list in a cache. Resolve later uses the cache id and index carried by an item to add
 * documentation and, for complex edits, insert text with a "$0" caret marker plus additional
 * edits.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Text;
using Microsoft.AspNetCore.Razor.Language;
using Microsoft.CodeAnalysis.Completion;
using Microsoft.CodeAnalysis.Text;
using Microsoft.CodeAnalysis;
using Radzen;

namespace Radzen.Server
{
    public class CompletionProviderService
    {
        /// <summary>
        /// Complete writes here and Resolve reads back; each returned item carries the cache id and
        /// its index into the cached list.
        /// </summary>
        private readonly CompletionListCache cache = new CompletionListCache();

        public async Task<CompletionItem> Resolve(ResolveRequest request)
        {
            // If no list is found for the id, the item is returned as it came, without
            // documentation.
            var cached = cache.GetCachedCompletionList(request.Item.Data.CacheId);
            if (cached == null)
            {
                return request.Item;
            }

            var (version, document, position, list) = cached;

            var index = request.Item.Data.Index;
            // The index comes from the client, so one outside the cached list leaves the item
            // untouched.
            if (index >= list.ItemsList.Count || index < 0)
            {
                return request.Item;
            }

            var completionService = CompletionService.GetService(document);
            var completion = list.ItemsList[index];
            var description = await completionService.GetDescriptionAsync(document, completion);

            // Complex edits need Roslyn to compute the full change, which is then split into
            // insert text and range edits.
            if (completion.IsComplexTextEdit)
            {
                var change = await completionService.GetChangeAsync(document, completion);
                var syntaxTree = await document.GetSyntaxTreeAsync();

                if (change.NewPosition != null)
                {
                    var actionResult = GetActionResultFromTextChange(change.TextChange, syntaxTree);
                    var completionText = actionResult.Text;

                    // Counts the characters GetActionResultFromTextChange cut from the front of
                    // the new text, so the caret can be shifted by that amount. Example: new text
                    // of 120 characters stripped to 80 gives 40; with NewPosition 100 past the
                    // span start, caretIndex is 60.
                    var strippedLength = change.TextChange.NewText.Length - completionText.Length;
                    var newPosition = change.NewPosition.Value;

                    var caretIndex = newPosition - change.TextChange.Span.Start - strippedLength;

                    var part1 = completionText.Substring(0, caretIndex);
                    var part2 = completionText.Substring(caretIndex, completionText.Length - caretIndex);

                    // "$0" is placed at the caret index inside the stripped text.
                    request.Item.InsertText = part1 + "$0" + part2;
                    request.Item.InsertTextRules = 5;

                    // The single additional edit carries only the mapped range of the change and
                    // no Text.
                    request.Item.AdditionalTextEdits = new[]
                    {
                        new ActionResult
                        {
                            Range = actionResult.Range
                        }
                    };

                    request.Item.SortText = change.TextChange.NewText;
                }
                else
                {
                    // Without a caret position, every text change becomes an additional edit,
                    // ordered from the last span to the first, and the item itself inserts
                    // nothing.
                    var additionalEdits = change.TextChanges
                        .OrderByDescending(a => a.Span)
                        .Select(textChange => GetActionResultFromTextChange(textChange, syntaxTree))
                        .ToList();

                    request.Item.AdditionalTextEdits = additionalEdits;
                    request.Item.InsertText = string.Empty;
                }

            }

            var builder = new StringBuilder();

            // The first line of the description is rendered as C# and the rest as markdown text.
            Markdown.TaggedTextToMarkdown(description.TaggedParts, builder, new FormattingOptions(), MarkdownFormat.FirstLineAsCSharp, out var addsMarkdownLineBreaks);

            request.Item.Documentation = builder.ToString();

            return request.Item;
        }

        public static ActionResult GetActionResultFromTextChange(TextChange change, SyntaxTree syntaxTree)
        {
            string lineBreak;
            // The line break is "\r\n" only when the new text contains one; otherwise "\n" is used
            // for splitting and joining.
            if (!change.NewText.Contains("\r\n"))
            {
                lineBreak = "\n";
            }
            else
            {
                lineBreak = "\r\n";
            }

            var newText = change.NewText;
            if (change.NewText.StartsWith("#pragma"))
            {
                newText = string.Join(lineBreak, newText.Split(new string[] { lineBreak }, StringSplitOptions.None).Skip(3));
            }

            var span = change.Span;
            // Applies only when lines were dropped. Example: 30 characters removed, 4 leading
            // spaces left and "\n" as the break give an offset of 30 + 8 - 1 = 37, so the span
            // starts 37 later and is 37 shorter.
            if (newText.Length < change.NewText.Length)
            {
                var offset = change.NewText.Length - newText.Length;
                var indentation = newText.Length - newText.TrimStart().Length;
                offset += indentation * 2 - lineBreak.Length;

                span = new TextSpan(span.Start + offset, span.Length - offset);
            }

            // The mapped span follows #line directives, so positions in generated code come back
            // as positions in the mapped source file.
            var lineSpan = syntaxTree.GetMappedLineSpan(span);

            var startLineNumber = lineSpan.StartLinePosition.Line;
            var endLineNumber = lineSpan.EndLinePosition.Line;

            var startColumn = lineSpan.StartLinePosition.Character;
            var endColumn = lineSpan.EndLinePosition.Character;

            // Roslyn lines and characters are 0-based; the range is 1-based.
            var range = new TextRange
            {
                StartLineNumber = startLineNumber + 1,
                StartColumn = startColumn + 1,
                EndLineNumber = endLineNumber + 1,
                EndColumn = endColumn + 1
            };

            return new ActionResult
            {
                Range = range,
                Text = newText
            };
        }

        public static SourceText GetCSharpSourceText(RazorCodeDocument document)
        {
            return SourceText.From(document.GetCSharpDocument().GeneratedCode);
        }

        internal static readonly IReadOnlyCollection<string> SingleLineDirectiveCommitCharacters = new string[] { " " };
        internal static readonly IReadOnlyCollection<string> BlockDirectiveCommitCharacters = new string[] { " ", "{" };

        /// <summary>
        /// Converts the 1-based line and column to an offset, removes a "." just before the cursor
        /// when "." is the trigger, and adds "__o" after a preceding "@". The offset is stored but
        /// not moved by these edits.
        /// </summary>
        public static void ProcessRazorRequest(CompletionRequest request)
        {
            var sourceText = SourceText.From(request.Source);

            var linePosition = new LinePosition(request.Line - 1, request.Column - 1);
            var absoluteIndex = sourceText.Lines.GetPosition(linePosition);

            if (request.Character == "." && absoluteIndex > 0 && request.Source[absoluteIndex - 1] == '.')
            {
                request.Source = request.Source.Remove(absoluteIndex - 1, 1);
            }

            if (absoluteIndex > 0 && request.Source[absoluteIndex - 1] == '@')
            {
                // "__o" is in DesignTimeHelpers, so it never shows up as a completion item itself.
                request.Source = request.Source.Insert(absoluteIndex, "__o");
            }

            request.Offset = absoluteIndex;
        }

        /// <summary>
        /// May be null if the property is not found; the lookup at its use tolerates that.
        /// </summary>
        static readonly PropertyInfo ProviderName = typeof(Microsoft.CodeAnalysis.Completion.CompletionItem).GetProperty("ProviderName", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Reflection target whose argument order must match the array passed in Complete.
        /// </summary>
        static readonly MethodInfo GetCompletionsAsync = typeof(CompletionService).GetMethod("GetCompletionsAsync", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly object CompletionOptions = GetCompletionOptions();


        /// <summary>
        /// Finds the first source mapping whose original span starts at or before the index and
        /// reaches it or the position one past its end. Example: a span at 100 of length 5 and
        /// index 106 give distance 6 ≤ 6, so the projected index is the generated start plus 6.
        /// </summary>
        public static bool TryMapToProjectedDocumentPosition(RazorCodeDocument codeDocument, int absoluteIndex, out int projectedIndex)
        {
            if (codeDocument == null)
            {
                throw new ArgumentNullException(nameof(codeDocument));
            }

            var csharpDocument = codeDocument.GetCSharpDocument();

            foreach (var mapping in csharpDocument.SourceMappings)
            {
                var originalSpan = mapping.OriginalSpan;
                var originalIndex = originalSpan.AbsoluteIndex;
                if (originalIndex <= absoluteIndex)
                {
                    var distance = absoluteIndex - originalIndex;
                    if (distance <= originalSpan.Length + "@".Length)
                    {
                        var sourceText = GetCSharpSourceText(codeDocument);

                        projectedIndex = mapping.GeneratedSpan.AbsoluteIndex + distance;
                        sourceText.Lines.GetLinePosition(projectedIndex);

                        return true;
                    }
                }
            }

            // If we can't find a source mapping, we fall back to the beginning of the function code
            int insertPosition = csharpDocument.GeneratedCode.IndexOf("{", csharpDocument.GeneratedCode.IndexOf("BuildRenderTree"));
            // The fallback position, just after the first "{" following "BuildRenderTree", is
            // still reported as false, so callers that check the result do not use it.
            if (insertPosition < 0)
            {
                projectedIndex = 0;
                return false;
            }
            else
                projectedIndex = insertPosition + 1;
            return false;
        }

        /// <summary>
        /// Reads the static Default options through reflection and turns off items from namespaces
        /// that are not imported.
        /// </summary>
        private static object GetCompletionOptions()
        {
            var type = Type.GetType("Microsoft.CodeAnalysis.Completion.CompletionOptions, Microsoft.CodeAnalysis.Features");
            var options = type.GetField("Default", BindingFlags.Static | BindingFlags.Public).GetValue(null);

            type.GetProperty("ShowItemsFromUnimportedNamespaces").SetValue(options, false, BindingFlags.Instance | BindingFlags.NonPublic, null, null, null);

            return options;
        }

        /// <summary>
        /// Completes plain C# at the request's cursor, inserting the trigger character when one is
        /// given.
        /// </summary>
        public async Task<IEnumerable<CompletionItem>> CompleteCSharp(Project project, CompletionRequest request)
        {
            var absoluteIndex = request.Offset;
            var sourceText = SourceText.From(request.Source);

            // Without an offset the absolute index is computed from line and column
            if (absoluteIndex < 1)
            {
                var linePosition = new LinePosition(request.Line - 1, request.Column - 1);
                absoluteIndex = sourceText.Lines.GetPosition(linePosition);
            }

            var source = request.Source;
            if (request.Character != null)
            {
                source = InsertTrigger(absoluteIndex, request.Character[0], request.Source);
            }

            sourceText = SourceText.From(source);

            var result = new List<CompletionItem>();

            return await Complete(project, request, sourceText, absoluteIndex, result);
        }

        /// <summary>
        /// Looks up the project document whose FilePath equals the request Uri and runs Roslyn
        /// completion on the given text, appending the items to the list passed in.
        /// </summary>
        private async Task<IEnumerable<CompletionItem>> Complete(Project project, CompletionRequest request, SourceText sourceText, int absoluteIndex, List<CompletionItem> result)
        {
            var document = project.Documents.FirstOrDefault(f => f.FilePath == request.Uri);
            if (document == null)
            {
                return Enumerable.Empty<CompletionItem>();
            }

            // WithText yields a new document, leaving the project as it was.
            document = document.WithText(sourceText);

            var completionService = CompletionService.GetService(document);

            // Trigger 1 with a character becomes an insertion trigger; everything else is an
            // explicit invoke.
            var trigger = request.Trigger == 1 && request.Character != null ? CompletionTrigger.CreateInsertionTrigger(request.Character[0]) : CompletionTrigger.Invoke;
            // For trigger 2, Roslyn decides first whether the typed character should open
            // completion at all.
            if (request.Trigger == 2 && !completionService.ShouldTriggerCompletion(sourceText, absoluteIndex, request.GetCompletionTrigger(true)))
            {
                return ImmutableArray<CompletionItem>.Empty;
            }

            var completionList = await (Task<CompletionList>)GetCompletionsAsync.Invoke(completionService, new object[] { document, absoluteIndex, CompletionOptions, null, trigger, null, default(CancellationToken) });
            if (completionList != null)
            {
                // After a space, the list is kept only when an override, partial method or object
                // creation provider supplied an item.
                if (request.Character == " ")
                {
                    var hasOverride = completionList.ItemsList.Any(c =>
                    {
                        var providerName = ProviderName?.GetValue(c)?.ToString();
                        switch (providerName)
                        {
                            case "Microsoft.CodeAnalysis.CSharp.Completion.Providers.OverrideCompletionProvider":
                            case "Microsoft.CodeAnalysis.CSharp.Completion.Providers.PartialMethodCompletionProvider":
                            case "Microsoft.CodeAnalysis.CSharp.Completion.Providers.ObjectCreationCompletionProvider":
                                return true;
                            default:
                                return false;
                        }
                    });

                    if (!hasOverride)
                    {
                        return ImmutableArray<CompletionItem>.Empty;
                    }
                }

                // The text under the default span is used as a filter; items Roslyn keeps for it
                // are marked preselected.
                var span = completionService.GetDefaultCompletionListSpan(sourceText, absoluteIndex);
                var filterText = sourceText.GetSubText(span).ToString();

                var cacheId = cache.UpdateCache(document, absoluteIndex, completionList);
                var preselectedTexts = filterText != string.Empty ? completionService.FilterItems(document, completionList.ItemsList.ToImmutableArray(), filterText).Select(i => i.DisplayText).ToImmutableArray() : ImmutableArray<string>.Empty;

                // Builder reused across all items when building their commit characters.
                var builder = ImmutableArray.CreateBuilder<char>(completionList.Rules.DefaultCommitCharacters.Length);
                for (int i = 0; i < completionList.ItemsList.Count; i++)
                {
                    var item = completionList.ItemsList[i];

                    // An "InsertText" property takes precedence over the display text.
                    if (!item.Properties.TryGetValue("InsertText", out var insertText))
                    {
                        insertText = item.DisplayText;
                    }

                    // Items matching generated helper names are skipped without a result entry.
                    if (DesignTimeHelpers.Contains(insertText))
                    {
                        continue;
                    }

                    // Data stores i, the index into the Roslyn list, not into result, so skipped
                    // items do not break Resolve's lookup.
                    result.Add(new CompletionItem
                    {
                        Label = item.DisplayTextPrefix + item.DisplayText + item.DisplayTextSuffix,
                        SortText = item.SortText,
                        FilterText = item.FilterText,
                        InsertText = insertText,
                        Detail = item.InlineDescription,
                        Kind = CompletionItem.KindFromTags(item.Tags),

                        Preselect = item.Rules.MatchPriority == MatchPriority.Preselect || preselectedTexts.Contains(item.DisplayText),
                        CommitCharacters = CompletionItem.BuildCommitCharacters(completionList, item.Rules.CommitCharacterRules, builder),

                        Data = new CompletionItem.CompletionItemData(cacheId, i),
                    });
                }

                return result;
            }

            return Enumerable.Empty<CompletionItem>();
        }

        /// <summary>
        /// Identifiers of Razor-generated code that are filtered out of completion results.
        /// </summary>
        public static readonly ISet<string> DesignTimeHelpers = new HashSet<string>()
        {
            "__builder", "__arg0", "__arg1", "__arg2", "__arg3", "__arg4", "__seq0", "__seq1", "__seq2", "__seq3", "__seq4",
            "__o", "__RazorDirectiveTokenHelpers__", "__tagHelperExecutionContext", "__tagHelperRunner", "__typeHelper", "__Blazor", "_Imports", "BuildRenderTree"
        };

        /// <summary>
        /// Collects Razor completions unless the kind is "csharp", then maps the cursor into the
        /// generated C# and appends C# items to the same list.
        /// </summary>
        public async Task<IEnumerable<CompletionItem>> CompleteRazor(RazorCodeDocument document, Project project, CompletionRequest request)
        {
            var syntaxTree = document.GetSyntaxTree();
            var tagHelperDocumentContext = document.GetTagHelperContext();
            document.GetDocumentIntermediateNode();
            var csharpDocument = document.GetCSharpDocument();
            var absoluteIndex = request.Offset;

            var razorCompletionFactsService = new DefaultRazorCompletionFactsService();

            var result = new List<CompletionItem>();

            // Run the Razor completion first
            if (request.Kind != "csharp")
            {
                var items = razorCompletionFactsService.GetCompletionItems(syntaxTree, tagHelperDocumentContext, new SourceSpan(absoluteIndex, 0));
                if (items.Any())
                {
                    // Items inserting "culture", "format" or "event" are left out.
                    result.AddRange(items.Where(item => item.InsertText != "culture" && item.InsertText != "format" && item.InsertText != "event").Select(item => item.ToCompletionItem()));

                    // Unless triggered by "@", "." or invoked explicitly, the Razor completion is final
                    if (request.Character != "@" && request.Character != "." && request.Character != null)
                    {
                        return result;
                    }
                }
            }

            // When we get to *here*, now we need to figure out what position in the generated document maps to our cursor
            if (TryMapToProjectedDocumentPosition(document, absoluteIndex, out absoluteIndex))
            {
                var source = csharpDocument.GeneratedCode;
                if (request.Character == ".")
                {
                    // Only "." is written into the generated code; "@" has no C# counterpart.
                    source = InsertTrigger(absoluteIndex, request.Character[0], csharpDocument.GeneratedCode);
                }

                // This part is important: If the trigger was triggerd by "@" we need to remove it, because we won't find
                // completions with this character anywhere inside our method
                if (request.Character == "@")
                {
                    // With no character, Complete uses an explicit invoke and skips the space
                    // check.
                    request.Character = null;
                }

                var sourceText = SourceText.From(source);

                return await Complete(project, request, sourceText, absoluteIndex, result);
            }

            return result;
        }

        /// <summary>
        /// Inserts the trigger character at absoluteIndex - 1 unless that character already equals
        /// it. Example: "ab", index 2 and '.' give "a.b"; an index of 0 returns the source
        /// unchanged.
        /// </summary>
        private static string InsertTrigger(int absoluteIndex, char trigger, string source)
        {
            if (absoluteIndex > 0)
            {
                var startIndex = absoluteIndex - 1;
                if (source[startIndex] != trigger)
                {
                    var part1 = source.Substring(0, startIndex);
                    var part2 = source.Substring(startIndex, source.Length - startIndex);

                    return $"{part1}{trigger}{part2}";
                }
            }

            return source;
        }
    }
}
