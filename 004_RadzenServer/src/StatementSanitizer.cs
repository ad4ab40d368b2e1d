/*
 * Strips nested if, foreach, local declaration and expression statements that mention an
 * identifier named builder from one expression statement, but only when OverrideLifeCycle is set.
 * Otherwise the statement comes back unchanged. Accept records its input as Root, so only
 * statements inside it, such as those in lambda bodies, can be removed.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.Linq;

namespace Radzen.Server
{
    public class StatementSanitizer : CSharpSyntaxRewriter
    {
        bool OverrideLifeCycle { get; set; }

        ExpressionStatementSyntax Root { get; set; }

        public static ExpressionStatementSyntax Accept(ExpressionStatementSyntax node, bool overrideLifeCycle)
        {
            return (ExpressionStatementSyntax)new StatementSanitizer() { OverrideLifeCycle = overrideLifeCycle, Root = node }.Visit(node);
        }

        public override SyntaxNode VisitIfStatement(IfStatementSyntax node)
        {
            if (ShouldSanitize(node))
            {
                // Returning null drops the statement from its enclosing statement list, so a
                // matched if vanishes together with its branches.
                return null;
            }

            return base.VisitIfStatement(node);
        }

        public override SyntaxNode VisitExpressionStatement(ExpressionStatementSyntax node)
        {
            // Without the Root check, a root that mentions builder would become null, and Accept
            // would return null.
            if (Root != node && ShouldSanitize(node))
            {
                return null;
            }

            return base.VisitExpressionStatement(node);
        }

        public override SyntaxNode VisitLocalDeclarationStatement(LocalDeclarationStatementSyntax node)
        {
            if (ShouldSanitize(node))
            {
                return null;
            }

            return base.VisitLocalDeclarationStatement(node);
        }

        public override SyntaxNode VisitForEachStatement(ForEachStatementSyntax node)
        {
            if (ShouldSanitize(node))
            {
                return null;
            }

            return base.VisitForEachStatement(node); 
        }

        bool ShouldSanitize(SyntaxNode node)
        {
            if (OverrideLifeCycle)
            {
                // DescendantNodes excludes the node itself. For example, var c =
                // builder.Configuration; matches because builder appears below the declaration.
                return node.DescendantNodes().OfType<IdentifierNameSyntax>().Any(name => name.Identifier.ValueText == "builder");
            }

            return false;
        }

        public override SyntaxNode VisitIdentifierName(IdentifierNameSyntax node)
        {
            return base.VisitIdentifierName(node);
        }
    }
}
