/*
 * Adds methods, properties and injected lines to component or class source text. Each public entry
 * first pushes the given source into the server context so the member query sees current text,
 * then skips the work when a same-named member exists. Insert places code after the last suitable
 * member at its indentation, or after an @code or class opening brace when there is none. Update
 * merges statements into an existing method body using Roslyn syntax trees. Each change is written
 * back to the context and returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Radzen.Design;

namespace Radzen.Server
{
    public class MemberInserter
    {
        public static async Task<string> InsertMethod(ProjectServer server, string fileName, string source, string name, string code)
        {
            server.Context.UpdateFile(fileName, source);

            var members = await GetMembers(server, fileName, source.Length, MemberKind.All);
            // Only methods ending strictly before the end of the text are kept.
            var methods = members.Where(m => m.Kind == MemberKind.Method && m.Offset + m.Length < source.Length).ToList();

            if (methods.Any(m => m.Name == name))
            {
                return source;
            }

            // Code goes after the last method; with no method, after the last field or property;
            // with neither, Insert falls back to a regex search.
            var target = methods.LastOrDefault();

            if (target == null)
            {
                target = members.LastOrDefault(m => m.Kind == MemberKind.Field || m.Kind == MemberKind.Property);
            }

            return Insert(server, fileName, source, target, code);
        }

        public static async Task<string> UpdateMethod(ProjectServer server, string fileName, string source, string name, string code)
        {
            server.Context.UpdateFile(fileName, source);

            var members = await GetMembers(server, fileName, source.Length, MemberKind.All);
            var methods = members.Where(m => m.Kind == MemberKind.Method && m.Offset + m.Length < source.Length).ToList();

            // A same-named method gets the new statements merged in; otherwise the code is
            // inserted as in InsertMethod.
            var method = methods.FirstOrDefault(m => m.Name == name);
            if (method != null)
            {
                return Update(server, fileName, source, method, code);
            }

            var target = methods.LastOrDefault();

            if (target == null)
            {
                target = members.LastOrDefault(m => m.Kind == MemberKind.Field || m.Kind == MemberKind.Property);
            }

            return Insert(server, fileName, source, target, code);
        }

        /// <summary>
        /// Keeps only this file's members whose offset lies inside the given length; kind defaults
        /// to Field.
        /// </summary>
        static async Task<IEnumerable<Member>> GetMembers(ProjectServer server, string fileName, int length, MemberKind kind = MemberKind.Field, bool filter = true) => (await server.GetMembers(fileName, kind: kind)).Where(m => m.FileName == fileName && m.Offset < length);

        static string Update(ProjectServer server, string fileName, string source, Member target, string code)
        {
            var indent = 1;

            if (target != null)
            {
                var column = 0;
                // Counts characters back to the preceding newline to find the member's column. For
                // example, column 8 gives indent level 2, and any column under 8 gives 1.
                for (var i = target.Offset - 1; i > 0 && source[i] != '\n'; i--)
                {
                    column++;
                }

                indent = Math.Max(1, column / 4);
            }

            code = Template.Indent(code, indent);

            // Takes the statements of the snippet's first method, else of its first local
            // function. With neither body, the source is returned as is.
            var tree = server.Context.ParseText(code);

            var member = tree.GetRoot().DescendantNodes().OfType<MethodDeclarationSyntax>().FirstOrDefault();
            var localFunction = tree.GetRoot().DescendantNodes().OfType<LocalFunctionStatementSyntax>().FirstOrDefault();
            var statements = member?.Body?.Statements ?? localFunction?.Body?.Statements;

            if (statements == null)
            {
                return source;
            }

            var root = server.Context.ParseText(source).WithFilePath(fileName).GetRoot();
            // Finds the target by name in the current source, preferring a local function's body
            // over a method's.
            var targetLocalFunction = root.DescendantNodes().OfType<LocalFunctionStatementSyntax>().FirstOrDefault(m => m.Identifier.Text == target.Name);
            var targetMethod = root.DescendantNodes().OfType<MethodDeclarationSyntax>().FirstOrDefault(m => m.Identifier.Text == target.Name);

            var block = targetLocalFunction?.Body ?? targetMethod?.Body;

            if (block == null)
            {
                return source;
            }

            // Keeps only snippet statements with no IsEquivalentToWithoutWhiteSpace match in the
            // target body, so repeating an update adds nothing.
            var newStatements = statements.Value
                .Where(statement => !block.Statements.Any(node => node.IsEquivalentToWithoutWhiteSpace(statement)))
                .ToArray();

            if (newStatements.Length > 0)
            {
                SyntaxNode newRoot = root;

                if (targetLocalFunction != null)
                {
                    // New statements are appended after the existing ones.
                    var newLocalFunction = targetLocalFunction.WithBody(targetLocalFunction.Body.WithStatements(block.Statements.AddRange(newStatements)));
                    newRoot = root.ReplaceNode(targetLocalFunction, newLocalFunction);
                }
                else if (targetMethod != null)
                {
                    var newMethod = targetMethod.WithBody(targetMethod.Body.WithStatements(block.Statements.AddRange(newStatements)));
                    newRoot = root.ReplaceNode(targetMethod, newMethod);
                }

                var newSource = newRoot.ToString();

                server.Context.UpdateFile(fileName, newSource);

                return newSource;
            }

            return source;
        }

        static string Insert(ProjectServer server, string fileName, string source, Member target, string code)
        {
            var insertPoint = 0;
            var indent = 1;

            if (target != null)
            {
                var column = 0;
                for (var i = target.Offset - 1; i > 0 && source[i] != '\n'; i--)
                {
                    column++;
                }

                indent = Math.Max(1, column / 4);
                // Code goes right after the end of the target member.
                insertPoint = target.Offset + target.Length;
            }
            else
            {
                // Without a target, the first @code opening brace is tried, then the first class
                // brace. Singleline lets the lazy match cross line breaks.
                var match = Regex.Match(source, @"@code.*?{", RegexOptions.Singleline);

                if (!match.Success)
                {
                    match = Regex.Match(source, @"class\s+.*?{", RegexOptions.Singleline);
                }

                if (match.Success)
                {
                    insertPoint = match.Index + match.Length;
                }
            }

            // Zero means no anchor was found, so the source is returned unchanged.
            if (insertPoint > 0)
            {
                var sb = new System.Text.StringBuilder();
                // The two line breaks end the anchor line and leave one blank line before the
                // code.
                sb.AppendLine();
                sb.AppendLine();
                sb.AppendLine(code);
                source = source.Insert(insertPoint, Template.Indent(sb.ToString(), indent));
                server.Context.UpdateFile(fileName, source);
            }

            return source;
        }

        public static async Task<string> InjectProperty(ProjectServer server, string fileName, string source, string name, string code)
        {
            server.Context.UpdateFile(fileName, source);

            // Members of kind Field are fetched without the length filter, and a same-named one
            // stops the injection.
            var members = await server.GetMembers(fileName, kind: MemberKind.Field);

            if (members.Any(m => m.Name == name))
            {
                return source;
            }

            // The code goes after the last line starting with @inject, @using, @attribute or
            // @inherits, or at the very top when there is none.
            var lines = source.Split(Environment.NewLine, StringSplitOptions.None);
            var top = lines.LastOrDefault(l => Regex.IsMatch(l.Trim(), "^@(inject|using|attribute|inherits)"));

            if (top != null)
            {
                // LastIndexOf finds that line's text in the source; an identical later occurrence
                // would be used instead.
                var index = source.LastIndexOf(top) + top.Length;
                source = source.Insert(index, Environment.NewLine + code);
            }
            else
            {
                source = source.Insert(0, code + Environment.NewLine);
            }

            server.Context.UpdateFile(fileName, source);

            return source;
        }

        public static async Task<string> InsertProperty(ProjectServer server, string fileName, string source, string name, string code)
        {
            server.Context.UpdateFile(fileName, source);

            // Uses the Field default kind; the code follows the last such member, or a regex
            // anchor when there is none.
            var members = await GetMembers(server, fileName, source.Length);

            if (members.Any(m => m.Name == name))
            {
                return source;
            }

            var target = members.LastOrDefault();

            return Insert(server, fileName, source, target, code);
        }
    }
}
