/*
 * Roslyn helpers that read names from a class declaration. They return the namespace directly
 * containing it, its dotted full name (built on that namespace lookup), and its name including any
 * generic parameter list.
 */
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Radzen.Server
{
    public static class SyntaxExtensions
    {
        public static bool TryGetNamespace(this ClassDeclarationSyntax classDeclaration, out string @namespace)
        {
            @namespace = null;

            // Only the immediate parent is checked. A nested class or a class in the global
            // namespace yields false, and for namespace A { namespace B { } } only "B" is
            // returned.
            var namespaceDeclaration = classDeclaration.Parent as NamespaceDeclarationSyntax;

            if (namespaceDeclaration != null)
            {
                @namespace = namespaceDeclaration.Name.ToString();
                return true;
            }
            else
            {
                var fileScopedNamespace = classDeclaration.Parent as FileScopedNamespaceDeclarationSyntax;

                if (fileScopedNamespace != null)
                {
                    @namespace = fileScopedNamespace.Name.ToString();
                    return true;
                }
            }

            return false;
        }

        public static bool TryGetFullName(this ClassDeclarationSyntax classDeclaration, out string fullName)
        {
            fullName = null;

            if (classDeclaration.TryGetNamespace(out var @namespace))
            {
                // For class Foo in namespace A.B this gives A.B.Foo; no generic parameters are
                // appended, unlike GetClassName.
                fullName = @namespace + "." + classDeclaration.Identifier.ValueText;
                return true;
            }

            return false;
        }

        public static string GetClassName(this ClassDeclarationSyntax classDeclaration)
        {
            var className = classDeclaration.Identifier.ValueText;

            if (classDeclaration.Arity > 0)
            {
                // TypeParameterList.ToString returns the list as written, so class Map<TKey,
                // TValue> yields Map<TKey, TValue>.
                return className + classDeclaration.TypeParameterList.ToString();
            }

            return className;
        }
    }
}
