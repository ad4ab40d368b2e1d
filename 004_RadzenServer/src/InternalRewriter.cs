/*
 * Rewrites C# syntax trees with a Roslyn CSharpSyntaxRewriter so that internal class, interface
 * and method declarations become public. Each visit override asks the matching IsInternal overload
 * whether the declaration qualifies, then swaps the internal keyword for public through
 * ReplaceInternalWithPublic. Of the three overrides, only the class one descends into its members,
 * so methods and nested types are reached through their containing class.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Radzen.Server
{
    public class InternalRewriter : CSharpSyntaxRewriter
    {
        /// <summary>
        /// A method counts when it has no modifiers and is not an explicit interface
        /// implementation, or when it has internal without protected, so "protected internal" is
        /// left alone.
        /// </summary>
        private static bool IsInternal(MethodDeclarationSyntax node)
        {
            return (node.ExplicitInterfaceSpecifier == null && node.Modifiers.Count == 0) || (node.Modifiers.Any(m => m.ValueText == "internal") && !node.Modifiers.Any(m => m.ValueText == "protected"));
        }

        /// <summary>
        /// Same test as for methods but without the explicit-interface check: "internal sealed"
        /// qualifies, "protected internal" does not.
        /// </summary>
        private static bool IsInternal(ClassDeclarationSyntax node)
        {
            return node.Modifiers.Count == 0 || (node.Modifiers.Any(m => m.ValueText == "internal") && !node.Modifiers.Any(m => m.ValueText == "protected"));
        }

        private static bool IsInternal(InterfaceDeclarationSyntax node)
        {
            return node.Modifiers.Count == 0 || (node.Modifiers.Any(m => m.ValueText == "internal") && !node.Modifiers.Any(m => m.ValueText == "protected"));
        }

        /// <summary>
        /// Only the first internal token is replaced and the other modifiers keep their order, so
        /// "internal static" becomes "public static".
        /// </summary>
        private static SyntaxTokenList ReplaceInternalWithPublic(SyntaxTokenList syntaxTokens)
        {
            var index = syntaxTokens.IndexOf(SyntaxKind.InternalKeyword);

            if (index == -1)
            {
                return syntaxTokens; // No 'internal' found
            }

            return syntaxTokens.Replace(syntaxTokens[index], SyntaxFactory.Token(SyntaxKind.PublicKeyword));
        }

        /// <summary>
        /// The base visitor is not called, so nothing inside the method body is visited.
        /// </summary>
        public override SyntaxNode? VisitMethodDeclaration(MethodDeclarationSyntax node)
        {
            if (IsInternal(node))
            {
                return node.WithModifiers(ReplaceInternalWithPublic(node.Modifiers));
            }

            return node;
        }

        public override SyntaxNode? VisitClassDeclaration(ClassDeclarationSyntax node)
        {
            // The declarations it contains are visited first, so their internal members turn
            // public as well. The SDK's EmbeddedAttribute must stay internal, or the compiler
            // rejects it.
            node = (ClassDeclarationSyntax)base.VisitClassDeclaration(node);

            if (IsInternal(node) && node.Identifier.ValueText != "EmbeddedAttribute")
            {
                return node.WithModifiers(ReplaceInternalWithPublic(node.Modifiers));
            }

            return node;
        }

        /// <summary>
        /// The base visitor is not called, so members declared inside the interface are not
        /// rewritten.
        /// </summary>
        public override SyntaxNode? VisitInterfaceDeclaration(InterfaceDeclarationSyntax node)
        {
            if (IsInternal(node))
            {
                return node.WithModifiers(ReplaceInternalWithPublic(node.Modifiers));
            }

            return node;
        }
    }
}
