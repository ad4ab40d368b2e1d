/*
 * Holds a 1-based line and column range and converts it to a TextSpan of a syntax tree, remapping
 * the line numbers through the tree's numeric #line directives.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace Radzen.Server;

public class TextRange
{
    public int StartLineNumber { get; set; }
    public int StartColumn { get; set; }
    public int EndLineNumber { get; set; }
    public int EndColumn { get; set; }

    /// <summary>
    /// Only the lines are remapped, while the columns are used as given minus one.
    /// </summary>
    public TextSpan ToTextSpan(SyntaxTree syntaxTree)
    {
        var sourceText = syntaxTree.GetText();
        var startCol = StartColumn - 1;
        var endCol = EndColumn - 1;
        var startLine = MapToGeneratedCode(syntaxTree, StartLineNumber - 1);
        var endLine = MapToGeneratedCode(syntaxTree, EndLineNumber - 1);

        var start = new LinePosition(startLine, startCol);
        var end = new LinePosition(endLine, endCol);

        return TextSpan.FromBounds(sourceText.Lines.GetPosition(start), sourceText.Lines.GetPosition(end));
    }

    public static int MapToGeneratedCode(SyntaxTree syntaxTree, int originalLineNumber)
    {
        var root = syntaxTree.GetRoot();

        foreach (var lineDirective in root.DescendantTrivia()
            .Where(trivia => trivia.IsKind(SyntaxKind.LineDirectiveTrivia))
            .Select(trivia => trivia.GetStructure())
            .OfType<LineDirectiveTriviaSyntax>()
            .Reverse()
            .ToList())
        {
            // Directives without a numeric line, such as default or hidden, are skipped.
            if (lineDirective.Line.IsKind(SyntaxKind.NumericLiteralToken))
            {
                int lineDirectiveLineValue = (int)lineDirective.Line.Value!;
                int realCodeLineNumber = lineDirectiveLineValue - 1;

                if (originalLineNumber >= realCodeLineNumber)
                {
                    var span = lineDirective.GetLocation().GetLineSpan();
                    var offset = span.StartLinePosition.Line - realCodeLineNumber;
                    return offset + originalLineNumber + 1;
                }
            }
        }

        // With no applicable directive, the line is returned unchanged.
        return originalLineNumber;
    }
}
