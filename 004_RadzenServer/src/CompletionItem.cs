using System.Collections.Generic;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis.Completion;

namespace Radzen.Server;

public class CompletionItem
{
    public const int VSCompletionItemKindOffset = 118115;

    public string Label { get; set; }
    public int Kind { get; set; }
    public IReadOnlyList<CompletionItemTag> Tags { get; set; }
    public string Detail { get; set; }
    public string Documentation { get; set; }
    public bool Preselect { get; set; }
    public string SortText { get; set; }
    public string FilterText { get; set; }
    public string InsertText { get; set; }
    public int InsertTextRules { get; set; }
    public IReadOnlyList<char> CommitCharacters { get; set; }
    public IReadOnlyList<ActionResult> AdditionalTextEdits { get; set; }
    public CompletionItemData Data { get; set; }

    public record CompletionItemData(long CacheId, int Index)
    {
    }

    /// <summary>
    /// Tags are matched by exact, case-sensitive name. Several tags share one kind, such as the
    /// access modifiers, which all show as Keyword.
    /// </summary>
    private static readonly Dictionary<string, CompletionItemKind> TagToCompletionItemKind = new()
    {
        { "Public", CompletionItemKind.Keyword },
        { "Protected", CompletionItemKind.Keyword },
        { "Private", CompletionItemKind.Keyword },
        { "Internal", CompletionItemKind.Keyword },
        { "File", CompletionItemKind.File },
        { "Project", CompletionItemKind.File },
        { "Folder", CompletionItemKind.Folder },
        { "Assembly", CompletionItemKind.File },
        { "Class", CompletionItemKind.Class },
        { "Constant", CompletionItemKind.Constant },
        { "Delegate", CompletionItemKind.Function },
        { "Enum", CompletionItemKind.Enum },
        { "EnumMember", CompletionItemKind.EnumMember },
        { "Event", CompletionItemKind.Event },
        { "ExtensionMethod", CompletionItemKind.Method },
        { "Field", CompletionItemKind.Field },
        { "Interface", CompletionItemKind.Interface },
        { "Intrinsic", CompletionItemKind.Text },
        { "Keyword", CompletionItemKind.Keyword },
        { "Label", CompletionItemKind.Text },
        { "Local", CompletionItemKind.Variable },
        { "Namespace", CompletionItemKind.Module },
        { "Method", CompletionItemKind.Method },
        { "Module", CompletionItemKind.Module },
        { "Operator", CompletionItemKind.Operator },
        { "Parameter", CompletionItemKind.Value },
        { "Property", CompletionItemKind.Property },
        { "RangeVariable", CompletionItemKind.Variable },
        { "Reference", CompletionItemKind.Reference },
        { "Structure", CompletionItemKind.Struct },
        { "TypeParameter", CompletionItemKind.TypeParameter },
        { "Snippet", CompletionItemKind.Snippet },
        { "Error", CompletionItemKind.Text },
        { "Warning", CompletionItemKind.Text }
    };
    /// <summary>
    /// Tag order matters: the first tag found in the map decides the kind. With no tags or no known
    /// tag, the kind is Text.
    /// </summary>
    public static int KindFromTags(IEnumerable<string> tags)
    {
        // use the first tag we recognize
        foreach (var tag in tags)
        {
            if (TagToCompletionItemKind.TryGetValue(tag, out var kind))
            {
                return (int)kind;
            }
        }
        return (int)CompletionItemKind.Text;
    }
    /// <summary>
    /// Appends to the caller's builder rather than starting fresh, and leaves it empty on return so
    /// the same builder can be passed again.
    /// </summary>
    public static ImmutableArray<char> BuildCommitCharacters(
        CompletionList completions,
        ImmutableArray<CharacterSetModificationRule> characterRules,
        ImmutableArray<char>.Builder commitCharactersBuilder)
    {
        // Add our trigger characters
        commitCharactersBuilder.AddRange(completions.Rules.DefaultCommitCharacters);

        // Apply our commit char rules we got back from Roslyn
        foreach (var rule in characterRules)
        {
            // Rules run in the order given, so each one sees the result of the rules before it.
            switch (rule.Kind)
            {
                case CharacterSetModificationKind.Add:
                    // Duplicates are not filtered, so a character can appear more than once.
                    commitCharactersBuilder.AddRange(rule.Characters);
                    break;
                case CharacterSetModificationKind.Remove:
                    for (var i = 0; i < commitCharactersBuilder.Count; i++)
                    {
                        if (rule.Characters.Contains(commitCharactersBuilder[i]))
                        {
                            commitCharactersBuilder.RemoveAt(i);
                            // Step back after removing, because RemoveAt shifts the next character
                            // into slot i and it would otherwise be skipped. Every copy of a
                            // listed character is removed.
                            i--;
                        }
                    }

                    break;
                // Discards the defaults and anything an earlier Add put in.
                case CharacterSetModificationKind.Replace:
                    commitCharactersBuilder.Clear();
                    commitCharactersBuilder.AddRange(rule.Characters);
                    break;
            }
        }

        // These are the commit characters that are used when the item in question is a suggestion
        if (completions.SuggestionModeItem is not null)
        {
            // This prevents tabbing to autocomplete a suggested item. This especially wreaks havoc when trying
            // Blazor snippets, where you're tabbing into new snippet areas, but suddenly the autocomplete has inserted
            // its own thing leading to broken behavior. We allow tabbing to suggested items in other situations.
            commitCharactersBuilder.RemoveAll(c => c == ' ');
        }

        // Take the snapshot before the clear below, or the result would be empty.
        var commitCharacters = commitCharactersBuilder.ToImmutable();

        // We clear this builder here because we re-use it between non-async calls to `GetCompletionItems`.
        // This allows us to avoid allocating a new builder each time, as we observe multiple calls to
        // `GetCompletionItems` per `textDocument/completion` request.
        commitCharactersBuilder.Clear();

        return commitCharacters;
    }
}
