/*
 * Rewrites a C# syntax tree so member access through Services or Configuration points at plain
 * services and configuration identifiers. When OverrideLifeCycle is set, it also blanks out
 * expression statements that call a member whose name starts with Use. Accept builds a fresh
 * rewriter for each call, so the flag holds for one visit only.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Radzen.Server
{
    public class MainRewriter : CSharpSyntaxRewriter
    {
        public bool OverrideLifeCycle { get; private set; }
        
        /// <summary>
        /// Returns the rewritten copy and leaves the input node unchanged, since Roslyn syntax
        /// trees are immutable.
        /// </summary>
        public static T Accept<T>(T node, bool overrideLifeCycle) where T : SyntaxNode
        {
            return (T)new MainRewriter() { OverrideLifeCycle = overrideLifeCycle }.Visit(node);
        }

        public override SyntaxNode VisitExpressionStatement(ExpressionStatementSyntax node)
        {
            if (OverrideLifeCycle)
            {
                // Example: app.UseRouting(); becomes a lone semicolon. In a chain like
                // app.UseA().UseB(); only the outermost name, UseB, is tested.
                if (node.Expression is InvocationExpressionSyntax invokeExpression && invokeExpression.Expression is MemberAccessExpressionSyntax memberAccess)
                {
                    if (memberAccess.Name.Identifier.ValueText.StartsWith("Use"))
                    {
                        return SyntaxFactory.EmptyStatement();
                    }
                }
            }

            return base.VisitExpressionStatement(node);
        }

        public override SyntaxNode VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
        {
            // A two-level access such as builder.Services.AddScoped becomes services.AddScoped.
            // The left side is dropped, and the result is returned without visiting its children.
            if (node.Expression is MemberAccessExpressionSyntax memberAccess)
            {
                if (memberAccess.Name.Identifier.ValueText == "Services")
                {
                    return SyntaxFactory.MemberAccessExpression(SyntaxKind.SimpleMemberAccessExpression, SyntaxFactory.IdentifierName("services"), node.Name);
                }
                else if (memberAccess.Name.Identifier.ValueText == "Configuration")
                {
                    return SyntaxFactory.MemberAccessExpression(SyntaxKind.SimpleMemberAccessExpression, SyntaxFactory.IdentifierName("configuration"), node.Name);
                }
            }

            if (node.Name.Identifier.ValueText == "Services")
            {
                return SyntaxFactory.IdentifierName("services");
            }
            else if (node.Name.Identifier.ValueText == "Configuration")
            {
                return SyntaxFactory.IdentifierName("configuration");
            }

            return base.VisitMemberAccessExpression(node);
        }
    }
}
