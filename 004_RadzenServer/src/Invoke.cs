/*
 * Describes a method call statement: target and method names, how the result is kept, arguments,
 * type arguments and whether the call is asynchronous.
 */
namespace Radzen.Server
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A type and name pair, used for both the declared and the assigned form of a call result.
    /// </summary>
    public class InvokeResult
    {
        public string Type { get; set; }

        public string Name { get; set; }
    }

    public class Invoke : Statement
    {
        public override StatementKind Kind => StatementKind.Invoke;

        public string Target { get; set; }

        public string Method { get; set; }

        public string Result { get; set; }

        public InvokeResult Declaration { get; set; }
        
        public InvokeResult Assignment { get; set; }

        public IList<Argument> Arguments { get; set; }

        public bool Async { get; set; }

        public IList<TypeArgument> TypeArguments { get; set; }
    }

    /// <summary>
    /// Deriving from Token gives each argument its offset, length and source text besides name,
    /// type and flags.
    /// </summary>
    public class Argument : Token
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public bool Optional { get; set; }

        public bool Named { get; set; }
    }

    /// <summary>
    /// Also a Token, so a type argument keeps its position and text.
    /// </summary>
    public class TypeArgument : Token
    {
        public string Name { get; set; }
    }
}
