/*
 * Compiles C# expressions at runtime with Roslyn into a static method and invokes it with named,
 * typed parameters. The compiled method is cached under the hash of the generated source.
 * ScriptParameter turns name/value pairs into parameters whose declared type comes from each
 * value's runtime type. The Razor project item wrappers supply in-memory source in place of the
 * file content. The scoped variant also attaches a CSS scope made of b- plus ten base-36
 * characters taken from a SHA-256 hash of the item's path and the assembly name.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Razor.Language;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Radzen.Design;

namespace Radzen.Server;

internal class ProjectItemWithSource : RazorProjectItem
{
    private readonly RazorProjectItem projectItem;
    private readonly string source;

    public override string BasePath => projectItem.BasePath;
    public override string FilePath => projectItem.FilePath;
    public override string PhysicalPath => projectItem.PhysicalPath;
    public override bool Exists => projectItem.Exists;

    /// <summary>
    /// When no source is given, the wrapped item's own stream is returned; otherwise the source is
    /// served as UTF-8 bytes.
    /// </summary>
    public override Stream Read()
    {
        if (source == null)
        {
            return projectItem.Read();
        }
        else
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(source));
        }
    }

    public ProjectItemWithSource(RazorProjectItem projectItem, string source)
    {
        this.projectItem = projectItem;
        this.source = source;
    }
}

internal class ScopedProjectItem : ProjectItemWithSource
{
    private readonly string cssScope;

    public override string CssScope => cssScope;

    public ScopedProjectItem(RazorProjectItem projectItem, string source, string cssScope) : base(projectItem, source)
    {
        this.cssScope = cssScope;
    }

    public static ScopedProjectItem Create(RazorProjectItem projectItem, string source, string assemblyName)
    {
        // Backslashes become two forward slashes after lowercasing, so Pages\Index.razor becomes
        // pages//index.razor.css.
        var relativePath = (projectItem.RelativePhysicalPath + ".css").ToLowerInvariant().Replace("\\", "//");

        var cssScope = GenerateScope(assemblyName, relativePath);

        return new ScopedProjectItem(projectItem, source, cssScope);
    }

    private static string GenerateScope(string targetName, string relativePath)
    {
        using var sha256 = SHA256.Create();

        // Path and assembly name are joined with no separator before hashing.
        var input = Encoding.UTF8.GetBytes(relativePath + targetName);

        var hash = sha256.ComputeHash(input);

        var builder = new StringBuilder();
        builder.Append("b-");
        builder.Append(ToBase36(hash));
        return builder.ToString();
    }

    private static string ToBase36(byte[] hash)
    {
        var result = new char[10];

        // The first nine hash bytes are read as a little-endian signed integer and made
        // non-negative. Ten base-36 digits are then written from least significant to most, so a
        // value of 37 gives 1100000000.
        var value = System.Numerics.BigInteger.Abs(new(hash.AsSpan().Slice(0, 9).ToArray()));

        for (var i = 0; i < 10; i++)
        {
            value = System.Numerics.BigInteger.DivRem(value, 36, out var remainder);
            result[i] = "0123456789abcdefghijklmnopqrstuvwxyz"[(int)remainder];
        }
        return new string(result);
    }
}

public class ScriptParameter
{
    public string Name { get; set; }

    public object Value { get; set; }

    public string Type { get; set; }

    /// <summary>
    /// Generic types are written in C# syntax for the script signature, so List&lt;int&gt; becomes
    /// System.Collections.Generic.List&lt;System.Int32&gt;, and a null type becomes object.
    /// </summary>
    public static string GetTypeName(System.Type type)
    {
        if (type == null)
        {
            return "object";
        }

        if (type.IsGenericType) 
        {
            var types = type.GetGenericArguments();

            var generics = types.Select(GetTypeName);

            return $"{type.Namespace}.{type.Name.Replace($"`{types.Length}", "")}<{string.Join(", ", generics)}>"; 
        }
 
        return type.FullName;
    }

    public static ScriptParameter From(KeyValuePair<string, object> entry)
    {
        return new ScriptParameter()
        {
            Name = entry.Key,
            Value = entry.Value,
            Type = GetTypeName(entry.Value?.GetType())
        };
    }
}

public class ScriptRunner
{
    /// <summary>
    /// Scripts compile against only these three references: two runtime assemblies from the
    /// directory of the core library, and the Radzen.Design assembly.
    /// </summary>
    static MetadataReference[] references;

    /// <summary>
    /// The key is the hash of the full generated source, so the same expression with different
    /// parameter names or types compiles separately.
    /// </summary>
    static readonly ConcurrentDictionary<int, MethodInfo> methodCache = new();

    static ScriptRunner()
    {
        string AssemblyReferencePath(string assembly) 
        {
            return Path.GetDirectoryName(typeof(object).Assembly.Location) + Path.DirectorySeparatorChar + assembly + ".dll";
        }

        references = new List<PortableExecutableReference>
        {
            MetadataReference.CreateFromFile(AssemblyReferencePath("System.Runtime")),
            MetadataReference.CreateFromFile(AssemblyReferencePath("System.Private.CoreLib")),
            MetadataReference.CreateFromFile(typeof(Radzen.Design.Template).Assembly.Location)
        }.ToArray();
    }

    public static void Warmup()
    {
        var runner = new ScriptRunner();

        // Trigger a compilation to warm up the runner.
        runner.Evaluate<int>("1 + 1");
    }

    public T Evaluate<T>(string expression, params ScriptParameter[] parameters)
    {
        // For string results, the expression becomes a verbatim interpolated string with its
        // quotes doubled, so Hi "x" {a} turns into $@"Hi ""x"" {a}" and a is substituted from the
        // parameters.
        if (typeof(T) == typeof(string))
        {
            expression = expression.Replace("\"", "\"\"");
            expression = @"$@""" + expression + @"""";
        }

        // Define a script that calculates the result
        var script = @$"using Radzen.Design;namespace ScriptRunner;public static class Script {{ public static object Evaluate({string.Join(", ", parameters.Select(p => p.Type + " " + p.Name))}) {{ return {expression}; }} }}";

        // Parse the script into a syntax tree
        var key = script.GetHashCode();
        // Concurrent callers may each compile the same script, and TryAdd keeps whichever method
        // is stored first.
        if (!methodCache.TryGetValue(key, out var method))
        {
            // The Preview language version lets scripts use the newest syntax the Roslyn package
            // supports.
            var syntaxTree = CSharpSyntaxTree.ParseText(script, new CSharpParseOptions(LanguageVersion.Preview));

            // Create a compilation environment
            var compilation = CSharpCompilation.Create(
                    Guid.NewGuid().ToString(),
                    null,
                    null,
                    null)
                .WithOptions(new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary).WithOptimizationLevel(OptimizationLevel.Debug))
                .AddReferences(references)
                .AddSyntaxTrees(syntaxTree);

            // Compile the script
            var assembly = Compile(compilation);

            // Get the Evaluate method
            var type = assembly.GetType("ScriptRunner.Script");
            method = type.GetMethod("Evaluate", BindingFlags.Public | BindingFlags.Static);

            methodCache.TryAdd(key, method);
        }

        // Invoke the Evaluate method
        return (T)method.Invoke(null, parameters.Select(p => p.Value).ToArray());
    }

    static Assembly Compile(CSharpCompilation compilation)
    {
        // Error diagnostics are collected before emitting, so an invalid expression throws
        // CompilationFailedException with those errors.
        var diagnostics = compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error);
        if (diagnostics.Any())
        {
            throw new CompilationFailedException(diagnostics);
        }

        using var memoryStream = new MemoryStream();

        try
        {
            var compilationResult = compilation.Emit(memoryStream);

            if (!compilationResult.Success)
            {
                var emitDiagnostics = compilationResult.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error);

                throw new CompilationFailedException(emitDiagnostics);
            }

            memoryStream.Seek(0, SeekOrigin.Begin);
            // Each new script assembly is loaded into the default context, which cannot unload it.
            return AssemblyLoadContext.Default.LoadFromStream(memoryStream);
        }
        finally
        {
            memoryStream?.Dispose();
        }
    }
}
