using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Razor.Language;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeActions;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Text;

namespace Radzen.Server;

/// <summary>
/// The code editor's completion, quick info, signature help, code actions and diagnostics for .cs
/// and .razor files (a .razor file as its design-time generated C#).
/// </summary>
public partial class SolutionFacade
{
    // One instance, so that /resolve finds the lists that /complete cached.
    private readonly CompletionProviderService completionProvider = new CompletionProviderService();

    private readonly QuickInfoProviderService quickInfoProvider = new QuickInfoProviderService();

    /// <summary>
    /// Swaps the file's text into its project's completion project: a .razor file's design-time C#
    /// (from the raw engine, without the design canvas' rewrites) under the .razor path, with the
    /// Razor document it came from (null for a .cs file).
    /// </summary>
    private async Task<(Project project, Document document, RazorCodeDocument codeDocument)> OpenDocument(string fileName, string source)
    {
        var context = (await WhenReady(ServerOf(fileName))).Context;
        RazorCodeDocument codeDocument = null;

        if (fileName.EndsWith(".razor"))
        {
            codeDocument = context.ProcessFile(fileName, source, context.RawProjectEngine, true);
            source = codeDocument.GetCSharpDocument().GeneratedCode;
        }

        var tree = CSharpSyntaxTree.ParseText(source, (CSharpParseOptions)context.Project.ParseOptions, fileName);
        var project = context.CreateCompletionProject(CSharpCompilation.Create(null, [tree]));

        return (project, context.GetDocument(fileName), codeDocument);
    }

    public async Task<IEnumerable<CompletionItem>> Complete(CompletionRequest request)
    {
        if (!request.Uri.EndsWith(".razor"))
        {
            return await completionProvider.CompleteCSharp((await OpenDocument(request.Uri, request.Source)).project, request);
        }

        CompletionProviderService.ProcessRazorRequest(request);

        var (project, _, codeDocument) = await OpenDocument(request.Uri, request.Source);

        return await completionProvider.CompleteRazor(codeDocument, project, request);
    }

    public Task<CompletionItem> Resolve(ResolveRequest request) => completionProvider.Resolve(request);

    public async Task<QuickInfoResponse> QuickInfo(SignatureRequest request)
    {
        var (project, _, codeDocument) = await OpenDocument(request.FileName, request.Source);

        return await quickInfoProvider.GetQuickInfo(codeDocument, project, request);
    }

    /// <summary>
    /// The overloads of the invocation or object creation whose parentheses hold the position; the
    /// active parameter counts the commas before it.
    /// </summary>
    public async Task<SignatureHelpResponse> Signature(SignatureRequest request)
    {
        var (_, document, codeDocument) = await OpenDocument(request.FileName, request.Source);
        var position = SourceText.From(request.Source).Lines.GetPosition(new LinePosition(request.Line - 1, request.Column - 1));

        if (codeDocument != null && !CompletionProviderService.TryMapToProjectedDocumentPosition(codeDocument, position, out position))
        {
            return new SignatureHelpResponse();
        }

        var model = await document.GetSemanticModelAsync();
        var root = await document.GetSyntaxRootAsync();
        var argumentList = root.FindToken(position).Parent.AncestorsAndSelf().OfType<ArgumentListSyntax>()
            .FirstOrDefault(list => list.OpenParenToken.Span.End <= position && (list.CloseParenToken.IsMissing || position <= list.CloseParenToken.SpanStart));

        var methods = argumentList?.Parent switch
        {
            InvocationExpressionSyntax invocation => model.GetMemberGroup(invocation.Expression).OfType<IMethodSymbol>(),
            BaseObjectCreationExpressionSyntax creation => (model.GetTypeInfo(creation).Type as INamedTypeSymbol)?.InstanceConstructors ?? [],
            _ => []
        };

        var signatures = methods.Where(method => model.IsAccessible(position, method)).ToList();

        if (signatures.Count == 0)
        {
            return new SignatureHelpResponse();
        }

        // The bound overload, else the one whose parameters take most of the arguments so far.
        var activeParameter = argumentList.Arguments.GetSeparators().Count(separator => separator.SpanStart < position);
        var bound = model.GetSymbolInfo(argumentList.Parent).Symbol;
        var activeSignature = signatures.FindIndex(method => SymbolEqualityComparer.Default.Equals(method, bound));

        if (activeSignature < 0)
        {
            var scores = signatures.Select(method => method.Parameters.Length <= activeParameter ? -1 :
                argumentList.Arguments.Take(method.Parameters.Length).Select((argument, i) => model.ClassifyConversion(argument.Expression, method.Parameters[i].Type).IsImplicit ? 1 : 0).Sum()).ToList();

            activeSignature = scores.IndexOf(scores.Max());
        }

        return new SignatureHelpResponse
        {
            Signatures = signatures.Select(method => new SignatureHelpItem
            {
                Label = method.ToMinimalDisplayString(model, position),
                Documentation = QuickInfoProviderService.TryExtractSummary(method.GetDocumentationCommentXml(), out var summary) ? QuickInfoProviderService.CleanSummaryContent(summary) : null,
                Parameters = method.Parameters.Select(parameter => new SignatureHelpParameter
                {
                    Label = parameter.ToMinimalDisplayString(model, position),
                    Documentation = QuickInfoProviderService.CleanSummaryContent(Regex.Match(method.GetDocumentationCommentXml(), $"<param name=\"{parameter.Name}\">(.*?)</param>", RegexOptions.Singleline).Groups[1].Value)
                }).ToList()
            }).ToList(),
            ActiveSignature = activeSignature,
            ActiveParameter = activeParameter
        };
    }

    /// <summary>
    /// The code fixes for the compiler and analyzer diagnostics in the range and the refactorings of
    /// the range, nested actions flattened.
    /// </summary>
    private async Task<(Document document, SyntaxTree tree, IEnumerable<CodeAction> actions)> GetCodeActions(string fileName, string source, TextRange range)
    {
        var context = ServerOf(fileName).Context;
        var (_, document, _) = await OpenDocument(fileName, source);
        var tree = await document.GetSyntaxTreeAsync();
        var span = range.ToTextSpan(tree);
        var compilation = await document.Project.GetCompilationAsync();
        var model = compilation.GetSemanticModel(tree);

        var diagnostics = model.GetDiagnostics(span).AddRange(
            await compilation.WithAnalyzers(context.GetAnalyzers()).GetAnalyzerSemanticDiagnosticsAsync(model, span, CancellationToken.None));

        var fixes = await context.GetCodeFixActions(document, diagnostics);
        var refactorings = await context.GetRefactorActions(document, span);

        return (document, tree, fixes.Concat(refactorings).SelectMany(Flatten));

        static IEnumerable<CodeAction> Flatten(CodeAction action) => action.NestedActions.IsEmpty ? [action] : action.NestedActions.SelectMany(Flatten);
    }

    public async Task<IEnumerable<string>> GetActions(string fileName, string source, TextRange range)
    {
        return (await GetCodeActions(fileName, source, range)).actions.Select(action => action.Title).Distinct().ToList();
    }

    /// <summary>
    /// Applies the action with that title and answers its edits in the file's lines.
    /// </summary>
    public async Task<IEnumerable<ActionResult>> Action(string fileName, string source, TextRange range, string action)
    {
        var (document, tree, actions) = await GetCodeActions(fileName, source, range);
        var codeAction = actions.FirstOrDefault(a => a.Title == action);

        if (codeAction == null)
        {
            return [];
        }

        var operations = await codeAction.GetOperationsAsync(CancellationToken.None);
        var changedDocument = operations.OfType<ApplyChangesOperation>().First().ChangedSolution.GetDocument(document.Id);
        var changes = await TextChanges.GetAsync(changedDocument, document);

        return changes.Select(change => CompletionProviderService.GetActionResultFromTextChange(new TextChange(change.Span, change.NewText), tree)).ToList();
    }

    /// <summary>
    /// The errors and warnings of the file's current text at its own lines; those of a .razor file's
    /// generated code that no #line maps back to the file are left out, the others are mapped to
    /// the .razor text (the #line pragmas map lines only).
    /// </summary>
    public async Task<IEnumerable<DiagnosticResult>> GetDiagnostics(Request request)
    {
        var fileName = request.FileName;
        var source = ServerOf(fileName).Context.ReadFile(fileName);
        var (_, document, codeDocument) = await OpenDocument(fileName, source);
        var model = await document.GetSemanticModelAsync();
        var lines = SourceText.From(source).Lines;

        return model.GetDiagnostics()
            .Where(diagnostic => diagnostic.Severity >= DiagnosticSeverity.Warning)
            .Select(diagnostic => (diagnostic, span: diagnostic.Location.GetMappedLineSpan()))
            .Where(d => d.span.Path == fileName && (d.span.HasMappedPath || !fileName.EndsWith(".razor")))
            .Select(d => (d.diagnostic, span: codeDocument == null ? d.span : new FileLinePositionSpan(fileName,
                lines.GetLinePositionSpan(new TextSpan(ProjectServer.MapToRazor(codeDocument, d.diagnostic.Location.SourceSpan.Start), d.diagnostic.Location.SourceSpan.Length)))))
            .Select(d => new DiagnosticResult
            {
                Severity = d.diagnostic.Severity == DiagnosticSeverity.Error ? 8 : 4,
                Message = d.diagnostic.GetMessage(),
                Code = d.diagnostic.Id,
                StartLineNumber = d.span.StartLinePosition.Line + 1,
                StartColumn = d.span.StartLinePosition.Character + 1,
                EndLineNumber = d.span.EndLinePosition.Line + 1,
                EndColumn = d.span.EndLinePosition.Character + 1
            })
            .ToList();
    }
}
