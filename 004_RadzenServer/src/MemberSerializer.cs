/*
 * Reads class members out of Roslyn compilations and turns them into Member records, optionally
 * keeping only properties and fields that can take a value of a given type. Serialize resolves
 * that type through ResolveTargetType and ResolveTypeSymbol, gets the class declarations from
 * Analyzer, then walks each one with SerializeMembers. SerializeMembers uses AccessOf and
 * SerializeAttributes. ResolveTypeSymbol and InferType add a small probe syntax tree to the
 * compilation and read a local's type from its semantic model, so they take the compilation by ref
 * and hand back the grown one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Radzen.Server
{
    public class MemberSerializer
    {
        public static async Task<IList<Member>> Serialize(CSharpCompilation project, CSharpCompilation source, string defaultNamespace, string @class, string targetType, Func<int, int> offset, MemberKind kind = MemberKind.Field)
        {
            ITypeSymbol target = null;
            // With no target type, or one that fails to resolve, every property and field passes
            // this filter.
            Func<ITypeSymbol, bool> hasImplicitConversion = _ => true;

            if (targetType != null)
            {
                // source and project may come back as new compilations that hold a probe tree; the
                // filter below and the declaration lookup use those.
                target = ResolveTargetType(ref source, ref project, defaultNamespace, targetType);

                if (target != null)
                {
                    // Tests conversion from the target to the member's type, so a kept member
                    // could receive a target value: target int keeps a long member and drops a
                    // string one.
                    hasImplicitConversion = (ITypeSymbol destination) => source.ClassifyConversion(target, destination).IsImplicit;
                }
            }

            var declarations = await Analyzer.GetClassDeclarationsAsync(project, source, @class);
            var result = new List<Member>();

            foreach (var (sourceCompilation, classDeclaration) in declarations)
            {
                var model = sourceCompilation.GetSemanticModel(classDeclaration.SyntaxTree);
                SerializeMembers(classDeclaration, model, hasImplicitConversion, offset, result, kind);
            }

            // OrderBy is stable, so members sharing an offset keep their insertion order.
            return result.OrderBy(member => member.Offset).ToList();
        }

        /// <summary>
        /// Resolves the type in source first, then in project. An unknown name resolves to an
        /// error type, which counts as unresolved and gives null.
        /// </summary>
        public static ITypeSymbol ResolveTargetType(ref CSharpCompilation source, ref CSharpCompilation project, string defaultNamespace, string targetType)
        {
            // Falls through to project when source gives null or an error type.
            var target = ResolveTypeSymbol(ref source, defaultNamespace, targetType) is { TypeKind: not TypeKind.Error } resolved ? resolved : ResolveTypeSymbol(ref project, defaultNamespace, targetType);

            return target?.TypeKind == TypeKind.Error ? null : target;
        }

        public static ITypeSymbol ResolveTypeSymbol(ref CSharpCompilation compilation, string defaultNamespace, string typeName, IEnumerable<string> usings = null)
        {
            // Only metadata names such as System.Collections.Generic.List`1 resolve here; C#
            // spellings such as int or List<string> fall through to the probe below.
            ITypeSymbol type = compilation.GetTypeByMetadataName(typeName);

            if (type == null)
            {
                var defaultUsings = new List<string>
                {
                    "using System;",
                    "using System.Collections;",
                    "using System.Threading.Tasks;",
                    "using System.Collections.Generic;",
                    "using System.Linq;"
                };

                if (usings != null)
                {
                    defaultUsings.AddRange(usings);
                }

                // Reuses the first tree's parse options so the probe parses under the same
                // language version; a compilation with no trees gets Preview.
                var options = compilation.SyntaxTrees.FirstOrDefault()?.Options as CSharpParseOptions ?? new CSharpParseOptions(LanguageVersion.Preview);

                // Declares a local of the requested type inside a class in defaultNamespace, so
                // the name binds against the default usings, any extra usings and that namespace's
                // types; List<string>, for example, binds through System.Collections.Generic.
                var tree = CSharpSyntaxTree.ParseText($@"
                {string.Join(Environment.NewLine, defaultUsings.Distinct())}
                namespace {defaultNamespace}
                {{
                    class X
                    {{
                        public X()
                        {{
                            {typeName} x;
                        }}
                    }}

                }}
                ", options);

                // GetSemanticModel only accepts a tree that belongs to the compilation; the grown
                // compilation goes back through ref, and each fallback call adds one more tree.
                compilation = compilation.AddSyntaxTrees(tree);
                var sourceModel = compilation.GetSemanticModel(tree);

                var localDeclaration = tree.GetRoot().DescendantNodes().OfType<VariableDeclarationSyntax>().FirstOrDefault();

                if (localDeclaration != null)
                {
                    // An unknown name still yields an error-type symbol, which ResolveTargetType
                    // turns into null.
                    type = (sourceModel.GetDeclaredSymbol(localDeclaration.Variables[0]) as ILocalSymbol)?.Type;
                }
            }

            return type;
        }

        /// <summary>
        /// Infers an expression's type by compiling the top-level statement var x = expression; and
        /// reading the type given to x, so new List&lt;int&gt;() gives List&lt;int&gt;.
        /// </summary>
        public static ITypeSymbol InferType(ref CSharpCompilation compilation, string expression, IEnumerable<string> usings = null)
        {
            // Unlike ResolveTypeSymbol, this set lacks System.Threading.Tasks and no namespace
            // wraps the code, so Task needs an extra using or a qualified name.
            var defaultUsings = new List<string>
            {
                "using System;",
                "using System.Collections;",
                "using System.Collections.Generic;",
                "using System.Linq;"
            };

            if (usings != null)
            {
                defaultUsings.AddRange(usings);
            }

            var tree = CSharpSyntaxTree.ParseText($@"
            {string.Join(Environment.NewLine, defaultUsings.Distinct())}
            var x = {expression};", new CSharpParseOptions(compilation.LanguageVersion));

            compilation = compilation.AddSyntaxTrees(tree);
            var sourceModel = compilation.GetSemanticModel(tree);

            var localDeclaration = tree.GetRoot().DescendantNodes().OfType<VariableDeclarationSyntax>().FirstOrDefault();

            if (localDeclaration != null)
            {
                return (sourceModel.GetDeclaredSymbol(localDeclaration.Variables[0]) as ILocalSymbol)?.Type;
            }

            return null;
        }

        /// <summary>
        /// Yields one MemberAttribute per bracketed list, not per attribute: [Required,
        /// StringLength(10)] gives Value "Required, StringLength", with Length covering the
        /// brackets. The sequence is lazy and rebuilt on each enumeration of Attributes.
        /// </summary>
        private static IEnumerable<MemberAttribute> SerializeAttributes(SyntaxList<AttributeListSyntax> attributeList, Func<int, int> offset)
        {
            foreach (var attribute in attributeList)
            {
                yield return new MemberAttribute()
                {
                    Offset = offset(attribute.SpanStart),
                    Length = attribute.ToString().Length,
                    Value = string.Join(", ", attribute.Attributes.Select(a => a.Name))
                };
            }
        }

        private static void SerializeMembers(ClassDeclarationSyntax classDeclaration, SemanticModel model, Func<ITypeSymbol, bool> hasImplicitConversion, Func<int, int> offset, IList<Member> members, MemberKind kind)
        {
            // Only properties declared directly in this class are kept. The list is built before
            // the kind checks because the field pass uses it to mark backing fields.
            var properties = classDeclaration.DescendantNodes().OfType<PropertyDeclarationSyntax>().Where(p => p.Parent == classDeclaration);

            // kind is tested with HasFlag, so a combined value collects several member groups.
            if (kind.HasFlag(MemberKind.Property))
            {
                foreach (var property in properties)
                {
                    var propertySymbol = model.GetDeclaredSymbol(property);

                    if (hasImplicitConversion(propertySymbol.Type))
                    {
                        // Type is the text as written in source, for example List<int>, not a
                        // resolved full name.
                        members.Add(new Member()
                        {
                            Kind = MemberKind.Property,
                            Name = propertySymbol.Name,
                            Type = property.Type.ToString(),
                            Offset = offset(property.Span.Start),
                            Access = AccessOf(propertySymbol.DeclaredAccessibility),
                            Length = property.Span.Length,
                            FileName = classDeclaration.SyntaxTree.FilePath,
                            Attributes = SerializeAttributes(property.AttributeLists, offset),
                            Value = property.Initializer != null ? Token.From(property.Initializer.Value, offset) : null
                        });
                    }
                }
            }

            if (kind.HasFlag(MemberKind.Field))
            {
                foreach (var field in classDeclaration.DescendantNodes().OfType<FieldDeclarationSyntax>())
                {
                    // A declaration such as int a, b; gives one Member per variable, and each
                    // carries the whole declaration's offset and length.
                    foreach (var variable in field.Declaration.Variables)
                    {
                        var fieldSymbol = model.GetDeclaredSymbol(variable) as IFieldSymbol;

                        if (hasImplicitConversion(fieldSymbol.Type))
                        {
                            var references = classDeclaration.DescendantNodes().OfType<IdentifierNameSyntax>()
                                .Where(identifier => SymbolEqualityComparer.Default.Equals(model.GetSymbolInfo(identifier).Symbol, fieldSymbol));

                            // A field is hidden when any reference to it lies inside a direct
                            // property's span, as with _name used in Name's accessors.
                            var hidden = properties.FirstOrDefault(p => references.Any(i => i.Span.Start >= p.Span.Start && i.Span.End <= p.Span.End));

                            var initializer = field.Declaration.Variables[0].Initializer;

                            members.Add(new Member()
                            {
                                Kind = MemberKind.Field,
                                Name = fieldSymbol.Name,
                                Access = AccessOf(fieldSymbol.DeclaredAccessibility),
                                Type = field.Declaration.Type.ToString(),
                                Offset = offset(field.Span.Start),
                                Length = field.Span.Length,
                                Hidden = hidden != null,
                                FileName = classDeclaration.SyntaxTree.FilePath,
                                Attributes = SerializeAttributes(field.AttributeLists, offset),
                                Value = initializer != null ? Token.From(initializer.Value, offset) : null
                            });
                        }
                    }
                }
            }

            // Methods skip the conversion filter and carry only name, position and file.
            if (kind.HasFlag(MemberKind.Method))
            {
                foreach (var method in classDeclaration.DescendantNodes().OfType<MethodDeclarationSyntax>())
                {
                    var methodSymbol = model.GetDeclaredSymbol(method);

                    members.Add(new Member()
                    {
                        Kind = MemberKind.Method,
                        Name = methodSymbol.Name,
                        Offset = offset(method.Span.Start),
                        Length = method.Span.Length,
                        FileName = classDeclaration.SyntaxTree.FilePath
                    });
                }
            }
        }

        /// <summary>
        /// Unlisted accessibilities are reported as private.
        /// </summary>
        private static string AccessOf(Accessibility accessibility)
        {
            switch (accessibility)
            {
                case Accessibility.Public:
                    return "public";
                case Accessibility.Protected:
                    return "protected";
                // Roslyn's ProtectedAndInternal and ProtectedOrInternal map to the C# keywords
                // private protected and protected internal.
                case Accessibility.ProtectedAndInternal:
                    return "private protected";
                case Accessibility.ProtectedOrInternal:
                    return "protected internal";
                case Accessibility.Internal:
                    return "internal";
                default:
                    return "private";
            }
        }
    }
}
