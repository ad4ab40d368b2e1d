/*
 * Walks a method body's syntax and builds the event editor's statement objects from it. Read
 * switches on the kind of each statement and recurses into nested bodies through ToBlock. Any
 * invocation, awaited or not, whether standing alone, assigned or initializing a single local,
 * goes to ReadCall. ReadCall matches the receiver's type name and the method name against known
 * service calls, and turns any other call into a generic Invoke. The model may be null; every use
 * of it is null-conditional, so types and parameter names are then left null or taken from source
 * text.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Radzen.Server
{
    /// <summary>
    /// Reads the statements of a method body into the statement model of the event editor. Calls
    /// of the dialog, notification, navigation, context menu and tooltip services become their
    /// statement classes; a statement the model has no class for becomes an Execute. Every offset
    /// goes through offset, which maps generated code back to its file.
    /// </summary>
    public class StatementReader(SemanticModel model, Func<int, int> offset)
    {
        /// <summary>
        /// Statements come out in source order. Nested bodies reach this again through ToBlock, so
        /// reading recurses to any depth.
        /// </summary>
        public IList<Statement> Read(BlockSyntax block) => block.Statements.Select(Read).ToList();

        /// <summary>
        /// A method's expression body (=> ...) as the one statement it is.
        /// </summary>
        public IList<Statement> Read(ArrowExpressionClauseSyntax body) => new List<Statement> { Read(body.Expression) };

        /// <summary>
        /// A braced body yields its own statements, and a single unbraced statement becomes a
        /// one-item list. A null syntax, such as a missing else or finally, gives a null Block, so
        /// the editor can tell an absent branch from an empty one.
        /// </summary>
        private Block ToBlock(StatementSyntax syntax)
        {
            return syntax == null ? null : new Block
            {
                Offset = offset(syntax.SpanStart),
                Length = syntax.Span.Length,
                Statements = syntax is BlockSyntax block ? Read(block) : new List<Statement> { Read(syntax) }
            };
        }

        /// <summary>
        /// Token.From gets the same offset mapping, so tokens are positioned the same way as
        /// statements.
        /// </summary>
        private Token From(SyntaxNode node) => Token.From(node, offset);

        /// <summary>
        /// Arm order matters here. Using and const declarations are caught before the call arm. The
        /// call arm's list pattern needs exactly one variable: var r = await
        /// DialogService.OpenAsync&lt;P&gt;(...) becomes an OpenDialog with a declaration of type
        /// "var" named "r", while int a = F(), b = 2; falls through to Declaration. Only a simple
        /// "=" assignment is matched, so x += F() ends as an Execute.
        /// </summary>
        private Statement Read(SyntaxNode syntax)
        {
            // An expression statement, like an expression body, reads by its expression.
            var statement = ((syntax as ExpressionStatementSyntax)?.Expression ?? syntax) switch
            {
                IfStatementSyntax s => new If { Condition = From(s.Condition), Then = ToBlock(s.Statement), Else = ToBlock(s.Else?.Statement) },
                TryStatementSyntax s => new TryCatch
                {
                    Block = ToBlock(s.Block),
                    Catches = s.Catches.Select(clause => new CatchClause
                    {
                        Offset = offset(clause.SpanStart),
                        Length = clause.Span.Length,
                        Declaration = clause.Declaration == null ? null : From(clause.Declaration),
                        Filter = clause.Filter == null ? null : new CatchFilter { Offset = offset(clause.Filter.SpanStart), Length = clause.Filter.Span.Length, Declaration = From(clause.Filter.FilterExpression) },
                        Statements = Read(clause.Block)
                    }).ToList(),
                    Finally = ToBlock(s.Finally?.Block)
                },
                SwitchStatementSyntax s => new Switch
                {
                    Expression = From(s.Expression),
                    Cases = s.Sections.Select(section => new Case
                    {
                        Offset = offset(section.SpanStart),
                        Length = section.Span.Length,
                        Labels = section.Labels.Select(label => From(label)).ToList(),
                        Statements = section.Statements.Select(Read).ToList()
                    }).ToList()
                },
                ForStatementSyntax s => new For { Initializer = From((SyntaxNode)s.Declaration ?? s.Initializers.FirstOrDefault()), Condition = From(s.Condition), Incrementor = From(s.Incrementors.FirstOrDefault()), Block = ToBlock(s.Statement) },
                ForEachStatementSyntax s => new ForEach { Type = From(s.Type), Identifier = Token.From(s.Identifier, offset), Expression = From(s.Expression), Block = ToBlock(s.Statement) },
                WhileStatementSyntax s => new While { Condition = From(s.Condition), Block = ToBlock(s.Statement) },
                DoStatementSyntax s => new Do { Condition = From(s.Condition), Block = ToBlock(s.Statement) },
                UsingStatementSyntax s => new Using { Expression = From((SyntaxNode)s.Declaration ?? s.Expression), Block = ToBlock(s.Statement) },
                // using and const declarations have no class in the model.
                LocalDeclarationStatementSyntax { UsingKeyword.RawKind: not 0 } or LocalDeclarationStatementSyntax { Modifiers.Count: > 0 } => new Execute { Value = syntax.ToString() },
                LocalDeclarationStatementSyntax { Declaration.Variables: [{ Initializer.Value: var value } variable] } s when Call(value) != null =>
                    ReadCall(value, new InvokeResult { Type = s.Declaration.Type.ToString(), Name = variable.Identifier.ValueText }, null),
                LocalDeclarationStatementSyntax s => new Declaration
                {
                    Type = From(s.Declaration.Type),
                    Variables = s.Declaration.Variables.Select(variable => new Variable { Offset = offset(variable.SpanStart), Length = variable.Span.Length, Name = Token.From(variable.Identifier, offset), Value = From(variable.Initializer?.Value) }).ToList()
                },
                AssignmentExpressionSyntax { RawKind: (int)SyntaxKind.SimpleAssignmentExpression } a when Call(a.Right) != null =>
                    ReadCall(a.Right, null, new InvokeResult { Name = a.Left.ToString(), Type = model?.GetTypeInfo(a.Left).Type?.ToMinimalDisplayString(model, a.SpanStart) }),
                AssignmentExpressionSyntax { RawKind: (int)SyntaxKind.SimpleAssignmentExpression } a => new Assignment { Name = From(a.Left), Value = From(a.Right) },
                ExpressionSyntax e when Call(e) != null => ReadCall(e, null, null),
                _ => new Execute { Value = syntax.ToString() }
            };

            // Span and offset come from the original syntax, not the unwrapped expression, so an
            // expression statement's span includes its semicolon. The fallback Execute likewise
            // keeps the whole statement text.
            statement.Offset = offset(syntax.SpanStart);
            statement.Length = syntax.Span.Length;

            return statement;
        }

        private static InvocationExpressionSyntax Call(ExpressionSyntax expression)
        {
            // Only one await is stripped. An awaited non-call, such as await task, gives null, and
            // the caller then reads it as something other than a call.
            return (expression is AwaitExpressionSyntax awaited ? awaited.Expression : expression) as InvocationExpressionSyntax;
        }

        /// <summary>
        /// Gives the type's simple name without namespace or type arguments, so any type named
        /// DialogService matches the cases below. With no model or no resolved type, the receiver's
        /// source text is used instead; a property written DialogService then matches by its text.
        /// </summary>
        private string TypeOf(ExpressionSyntax expression) => model?.GetTypeInfo(expression).Type?.Name ?? expression.ToString();

        /// <summary>
        /// The callers pass at most one of declaration and assignment, and Result takes the name
        /// from whichever is set.
        /// </summary>
        private Statement ReadCall(ExpressionSyntax expression, InvokeResult declaration, InvokeResult assignment)
        {
            var invocation = Call(expression);
            var isAsync = expression is AwaitExpressionSyntax;
            var access = invocation.Expression as MemberAccessExpressionSyntax;
            // The name is null when the callee is neither a member access nor a simple name, for
            // example handlers[0](). The method is then null and the call ends as an Invoke.
            var name = access?.Name ?? invocation.Expression as SimpleNameSyntax;
            // An unqualified call like Save() has a null target, so no service case can match it.
            var target = access == null ? null : TypeOf(access.Expression);
            var arguments = invocation.ArgumentList.Arguments;
            var method = name?.Identifier.ValueText;

            // Matching uses the tuple of receiver type name and method name. When a case guard
            // fails, control leaves the switch and the call becomes an Invoke.
            switch (target, method)
            {
                // Only the generic form is matched, with the page as the first type argument.
                // Arguments are read by position as title, parameters and options, whether or not
                // they are named.
                case ("DialogService", "OpenAsync" or "Open" or "OpenSideAsync" or "OpenSide") when name is GenericNameSyntax generic:
                    return new OpenDialog
                    {
                        Page = generic.TypeArgumentList.Arguments.Select(type => new TypeArgument { Offset = offset(type.SpanStart), Length = type.Span.Length, Value = type.ToString() }).FirstOrDefault(),
                        Title = arguments.Count > 0 ? ToArgument(arguments[0], null) : null,
                        Parameters = arguments.Count > 1 ? ToParameters(arguments[1].Expression) : null,
                        Options = arguments.Count > 2 ? ToOptions(arguments[2].Expression) : null,
                        Async = isAsync,
                        Result = (declaration ?? assignment)?.Name,
                        Declaration = declaration,
                        Assignment = assignment
                    };
                // Close() with no argument gives a null Result.
                case ("DialogService", "Close"):
                    return new CloseDialog { Result = arguments.Count > 0 ? From(arguments[0].Expression) : null };
                // The call must have exactly one argument, and it must be an object creation (new
                // T {...} or new() {...}). Any other Notify overload becomes an Invoke.
                case ("NotificationService", "Notify") when arguments is [{ Expression: BaseObjectCreationExpressionSyntax }]:
                    return new Notify { Options = ToOptions(arguments[0].Expression) };
                case ("NavigationManager", "NavigateTo"):
                    return new Navigate { Arguments = arguments.Select(argument => ToArgument(argument, null)).ToList() };
                // The first argument is taken as the event args and the second as the item
                // collection. Each item's options come from its object initializer. A callback is
                // made only when the third argument is a lambda; an expression-bodied lambda gives
                // a callback whose Block is null.
                case ("ContextMenuService", "Open") when arguments.Count > 1:
                    return new ContextMenu
                    {
                        EventArgs = From(arguments[0].Expression),
                        Items = new ContextMenuItems
                        {
                            Offset = offset(arguments[1].SpanStart),
                            Length = arguments[1].Span.Length,
                            Items = Initializers(arguments[1].Expression).Select(item => new ContextMenuItem { Offset = offset(item.SpanStart), Length = item.Span.Length, Options = ToOptions(item)?.Options ?? new List<Option>() }).ToList()
                        },
                        Callback = arguments.Count > 2 && arguments[2].Expression is LambdaExpressionSyntax lambda ? new ContextMenuCallback { Offset = offset(lambda.SpanStart), Length = lambda.Span.Length, Block = ToBlock(lambda.Body as BlockSyntax) } : null
                    };
                case ("TooltipService", "Open"):
                    return new Tooltip
                    {
                        Element = arguments.Count > 0 ? From(arguments[0].Expression) : null,
                        Text = arguments.Count > 1 ? From(arguments[1].Expression) : null,
                        Options = arguments.Count > 2 ? ToOptions(arguments[2].Expression) : null
                    };
                // This matches only a single argument whose source text is exactly the string
                // literal "history.back". Any other JS call becomes an Invoke.
                case ("IJSRuntime", "InvokeVoidAsync") when arguments.Count == 1 && arguments[0].Expression.ToString() == "\"history.back\"":
                    return new NavigateBack();
            }

            // The symbol is null when there is no model or the overload doesn't resolve. Arguments
            // then keep only their explicit names and have no type.
            var symbol = model?.GetSymbolInfo(invocation).Symbol as IMethodSymbol;

            // Argument i pairs with parameter i, and ElementAtOrDefault gives null beyond the
            // parameter list. Type arguments get their parameter names the same way.
            return new Invoke
            {
                Target = access?.Expression.ToString(),
                Method = method,
                Arguments = arguments.Select((argument, index) => ToArgument(argument, symbol?.Parameters.ElementAtOrDefault(index))).ToList(),
                TypeArguments = (name as GenericNameSyntax)?.TypeArgumentList.Arguments.Select((type, index) => new TypeArgument { Offset = offset(type.SpanStart), Length = type.Span.Length, Value = type.ToString(), Name = symbol?.TypeParameters.ElementAtOrDefault(index)?.Name }).ToList() ?? new List<TypeArgument>(),
                Async = isAsync,
                Result = (declaration ?? assignment)?.Name,
                Declaration = declaration,
                Assignment = assignment
            };
        }

        /// <summary>
        /// Offset and length cover only the expression, not the "name:" prefix. Named is true only
        /// when that prefix is written.
        /// </summary>
        private Argument ToArgument(ArgumentSyntax argument, IParameterSymbol parameter)
        {
            return new Argument
            {
                Offset = offset(argument.Expression.SpanStart),
                Length = argument.Expression.Span.Length,
                Value = argument.Expression.ToString(),
                Name = argument.NameColon?.Name.Identifier.ValueText ?? parameter?.Name,
                Named = argument.NameColon != null,
                Type = parameter?.Type.ToDisplayString(),
                Optional = parameter?.IsOptional ?? false
            };
        }

        /// <summary>
        /// Returns the initializer elements of new T { ... }, new[] { ... } or new T[] { ... }.
        /// Anything else, such as a variable reference or a creation without an initializer, yields
        /// nothing.
        /// </summary>
        private static IEnumerable<ExpressionSyntax> Initializers(ExpressionSyntax expression)
        {
            return (expression as BaseObjectCreationExpressionSyntax)?.Initializer?.Expressions ?? (expression as ImplicitArrayCreationExpressionSyntax)?.Initializer.Expressions ?? (expression as ArrayCreationExpressionSyntax)?.Initializer?.Expressions ?? Enumerable.Empty<ExpressionSyntax>();
        }

        /// <summary>
        /// The assignments of an object initializer, e.g. new DialogOptions { Width = "700px" }.
        /// </summary>
        private OptionList ToOptions(ExpressionSyntax expression)
        {
            // Elements that are not assignments are skipped. A non-initializer expression still
            // yields an OptionList with its span and an empty Options list.
            return new OptionList
            {
                Offset = offset(expression.SpanStart),
                Length = expression.Span.Length,
                Options = Initializers(expression).OfType<AssignmentExpressionSyntax>().Select(option => new Option { Offset = offset(option.SpanStart), Length = option.Span.Length, Name = From(option.Left), Value = From(option.Right) }).ToList()
            };
        }

        /// <summary>
        /// The entries of a dictionary initializer, { "Name", value } or ["Name"] = value.
        /// </summary>
        private OpenDialogParameters ToParameters(ExpressionSyntax expression)
        {
            // For { "Title", t }, the name is "Title" and the value is t. For ["Title"] = t, the
            // name is the first index argument. Any other entry maps to null and is filtered out.
            return new OpenDialogParameters
            {
                Offset = offset(expression.SpanStart),
                Length = expression.Span.Length,
                Parameters = Initializers(expression).Select(entry => entry switch
                {
                    InitializerExpressionSyntax { Expressions: [var key, var value] } => new OpenDialogParameter { Offset = offset(entry.SpanStart), Length = entry.Span.Length, Name = From(key), Value = From(value) },
                    AssignmentExpressionSyntax { Left: ImplicitElementAccessSyntax key } pair => new OpenDialogParameter { Offset = offset(entry.SpanStart), Length = entry.Span.Length, Name = From(key.ArgumentList.Arguments[0].Expression), Value = From(pair.Right) },
                    _ => null
                }).Where(parameter => parameter != null).ToList()
            };
        }
    }
}
