/*
 * Finds templates under a Templates folder beside the running assembly, reads each one's
 * .radzen/template.json, and renders or copies a chosen template's files into a destination.
 * GetTemplates and GetTemplateSettings scan every template folder, filtering by tag or merging
 * parameters meant for settings. RunAsync reads the config, fills parameter defaults, prepares the
 * config, and hands each file to the config with a callback that renders .cshtml files through the
 * template service and copies the rest through the writer. In legacy mode, when a SecurityService
 * type exists, generated pages and code-behind files also get authorization and an injected
 * Security property.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Radzen.Server;

/// <summary>
/// Open is the last destination the config asked to open; OutputFileNames lists files written
/// successfully plus transformation outputs.
/// </summary>
public class TemplateEngineResult
{
    public string Open { get; set; }
    public IReadOnlyList<string> OutputFileNames { get; set; }
}

public class TemplateEngine
{
    private readonly TemplateService templateService;
    private readonly ITemplateWriter writer;

    public TemplateEngine(TemplateService templateService, ITemplateWriter writer)
    {
        this.templateService = templateService;
        this.writer = writer;
    }

    /// <summary>
    /// A template matches only when its Tags contain every requested tag, ignoring case, so an
    /// empty tag list returns every readable config; unreadable configs come back null and are
    /// skipped.
    /// </summary>
    public static async Task<IDictionary<string, TemplateConfig>> GetTemplates(params IEnumerable<string> tags)
    {
        var result = new Dictionary<string, TemplateConfig>();

        // Each .radzen folder at any depth marks a template, keyed by its parent directory.
        foreach (var configDirectory in Directory.EnumerateDirectories(TemplatePath, ".radzen", SearchOption.AllDirectories))
        {
            var directory = Path.GetDirectoryName(configDirectory);
            
            var config = await GetConfig(directory);

            if (config != null && tags.All(t => config.Tags?.Contains(t, StringComparer.InvariantCultureIgnoreCase) == true))
            {
                result.Add(directory, config);
            }
        }

        return result;
    }

    public static async Task<IDictionary<string, TemplateParameter>> GetTemplateSettings()
    {
        var templates = await GetTemplates(Enumerable.Empty<string>());
        Dictionary<string, TemplateParameter> result = new Dictionary<string, TemplateParameter>();

        foreach (KeyValuePair<string, TemplateConfig> templateKvp in templates)
        {
            // When two templates declare the same parameter name, the one enumerated later
            // replaces the earlier entry before the result is rebuilt in key order.
            foreach (var parameterKvp in templateKvp.Value.Parameters)
            {
                if (parameterKvp.Value.IncludeInSettings == true)
                {
                    result[parameterKvp.Key] = parameterKvp.Value;
                }
            }
        }

        return result.OrderBy(kvp => kvp.Key).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
    }

    private static async Task<TemplateConfig> GetConfig(string directory)
    {
        var configFile = ConfigFile(directory);
        if (!File.Exists(configFile))
        {
            return null;
        }

        var config = await ReadConfigFileAsync(configFile);

        // The icon path is made relative to the .radzen folder, so "icon.png" becomes
        // ".../MyTemplate/.radzen/icon.png".
        if (config?.Icon != null)
        {
            config.Icon = Path.Combine(Path.GetDirectoryName(configFile), config.Icon);
        }

        return config;
    }

    public async Task<TemplateConfig> GetTemplate(string source)
    {
        // source is a path relative to TemplatePath, converted to host separators first.
        return await GetConfig(Path.Combine(TemplatePath, source.AsHostPath()));
    }

    private static string ConfigFile(string directory)
    {
        return Path.Combine(directory, ".radzen", "template.json");
    }

    public static async Task<TemplateConfig> ReadConfigFileAsync(string configFile)
    {
        var content = await File.ReadAllTextAsync(configFile);
        var options = new JsonSerializerOptions()
        {
            PropertyNameCaseInsensitive = true
        };
        options.Converters.Add(new ObjectToInferredTypesConverter());

        // Any failure, including JSON that deserializes to null and then throws on Rules, yields
        // null; RunAsync turns that into an ArgumentException.
        try
        {
            var config = JsonSerializer.Deserialize<TemplateConfig>(content, options);

            // Rules is never left null, so later code can enumerate it without checks.
            config.Rules ??= Enumerable.Empty<Rule>();

            return config;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static string TemplatePath =>
        Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Templates");

    public async Task<TemplateEngineResult> RunAsync(string source, string dest, bool overwrite, IDictionary<string, object> parameters, Microsoft.CodeAnalysis.Project serverProject, Microsoft.CodeAnalysis.Project clientProject, ProjectServer server, ProjectServer client)
    {
        source = source.AsHostPath();

        var config = await TemplateEngine.ReadConfigFileAsync(TemplateEngine.ConfigFile(source)) ?? throw new ArgumentException($"Cannot read {TemplateEngine.ConfigFile(source)}.");

        // Defaults are applied before the script is created, so the script and every file render
        // see the filled parameters.
        parameters = config.ApplyDefaults(parameters);
        config.InitMatchers();
        config.CreateScript(parameters);

        var files = Directory.EnumerateFiles(source, "*.*", new EnumerationOptions() { RecurseSubdirectories = true });
        var outputFileNames = new List<string>();
        var open = (string)null;

        var main = client ?? server;
        var compilation = main?.Context?.Compilation;

        // Only a boxed boolean true enables legacy mode; a string "true" does not.
        var legacy = parameters.ContainsKey("legacy") && parameters["legacy"].Equals(true);
        // Security handling needs legacy mode and a {DefaultRootNamespace}.SecurityService type in
        // the main project's compilation, where the client project is preferred over the server.
        var security = legacy && compilation?.GetTypeByMetadataName(main?.Context?.DefaultRootNamespace + ".SecurityService") != null;

        async Task ProcessFileAsync(string file)
        {
            var relativeFileName = Path.GetRelativePath(source, file);

            // The template's own config folder and .partial.cshtml fragments are never written
            // out; the ".radzen" test matches anywhere in the relative path.
            if (relativeFileName.Contains(".radzen") || relativeFileName.EndsWith(".partial.cshtml"))
            {
                return;
            }

            // Destination names from the config are relative to dest; open is set even when the
            // write fails, but only successful writes are recorded.
            await config.Evaluate(source, relativeFileName, async (destFileName) => {
                destFileName = Path.Combine(dest, destFileName);

                var success = await Output(client ?? server, file, destFileName, overwrite, parameters, security);

                if (config.ShouldOpen(destFileName))
                {
                    open = destFileName;
                }

                if (success)
                {
                    outputFileNames.Add(destFileName);
                }
            });
        }

        // Files are processed one after another, so when several are flagged to open, the last one
        // wins.
        foreach (var file in files)
        {
            await ProcessFileAsync(file);
        }

        // Transformations run only after all files are written, and their outputs are appended to
        // the list.
        if (config.Transformations != null)
        {     
            var output = await config.ApplyTransformations(source, dest, serverProject, clientProject, writer, this.templateService, server, client);

            outputFileNames.AddRange(output);
        }

        return new TemplateEngineResult()
        {
            Open = open,
            OutputFileNames = outputFileNames.Select(path => {
                // Paths that GetFullPath rejects are returned unchanged rather than failing the
                // whole run.
                try
                {
                    return Path.GetFullPath(path);
                }
                catch (Exception)
                {
                    return path;
                }
            }).ToList()
        };
    }

    private async Task<bool> Output(ProjectServer server, string file, string destFileName, bool overwrite, IDictionary<string, object> parameters, bool security)
    {
        if (Path.GetExtension(file) == ".cshtml")
        {
            // The .cshtml suffix is stripped: "Pages/Index.razor.cshtml" becomes
            // "Pages/Index.razor", while "Shared/Layout.cshtml" becomes "Shared/Layout", has no
            // extension, and gets ".cshtml" back.
            destFileName = Regex.Replace(destFileName, "\\.cshtml$", "");
            if (!Path.HasExtension(destFileName))
            {
                destFileName += ".cshtml";
            }

            var text = await File.ReadAllTextAsync(file);
            var renderedText = await this.templateService.RenderTemplateAsync(file, text, parameters);

            if (security)
            {
                renderedText = await EnsureSecurity(server, destFileName, renderedText);
            }

            // The writer's result decides whether the file counts as output; non-.cshtml files are
            // copied byte for byte without rendering.
            return await this.writer.WriteFileAsync(destFileName, renderedText, overwrite);
        }

        return this.writer.CopyFile(file, destFileName, overwrite);
    }

    private async Task<string> EnsureSecurity(ProjectServer server, string fileName, string text)
    {
        // The destination is checked before writing, so an existing page keeps its own
        // authorization line while a new page gets the template service's default.
        var exists = File.Exists(fileName);
        // A page is any .razor file whose path contains "Pages" anywhere.
        var isPage = fileName.EndsWith(".razor") && fileName.Contains("Pages");
        var isCodeFile = fileName.EndsWith(".razor.cs");

        if (exists)
        {
            if (isPage)
            {
                // If the existing file has "@attribute [Authorize]" at index 2 and the new text
                // lacks the attribute, that exact line is inserted at index 2 of the new text.
                var lineWithAuthorizeAttribute = FindAuthorizeAttributeLine(fileName, out var lineWithAuthorizeAttributeContent);

                if (lineWithAuthorizeAttribute >= 0 && !this.templateService.HasAuthorizeAttribute(text))
                {
                    text = InsertStringAtLineIndex(text, lineWithAuthorizeAttributeContent, lineWithAuthorizeAttribute);
                }
            }
        }
        else
        {
            if (isPage && !this.templateService.HasAuthorizeAttribute(text))
            {
                text = this.templateService.AddAuthorize(text);
            }
        }

        if (isCodeFile)
        {
            // Code-behind files get an injected SecurityService property named Security through
            // MemberInserter.
            text = await MemberInserter.InsertProperty(server, fileName, text, "Security", "[Inject]" + Environment.NewLine + "protected SecurityService Security { get; set; }");
        }

        return await Task.FromResult(text);
    }

    /// <summary>
    /// Returns the zero-based index of the first line containing "[Authorize", or -1 with null
    /// content when none exists.
    /// </summary>
    private static int FindAuthorizeAttributeLine(string fileName, out string content)
    {
        using (StreamReader reader = new StreamReader(fileName))
        {
            string line;
            int lineNumber = -1;
            while ((line = reader.ReadLine()) != null)
            {
                lineNumber++;

                if (line.Contains("[Authorize"))
                {
                    content = line;

                    return lineNumber;
                }
            }
            content = null;
            return -1;
        }
    }

    /// <summary>
    /// Inserts a whole line and shifts the rest down; an index equal to the line count appends. For
    /// "a\nb" with index 1 and "x", the result is a, x, b.
    /// </summary>
    private static string InsertStringAtLineIndex(string input, string textToInsert, int lineIndexToInsert)
    {
        if (lineIndexToInsert < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(lineIndexToInsert), "Line index must be greater than or equal to 0.");
        }

        var lines = input.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

        if (lineIndexToInsert > lines.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(lineIndexToInsert), "Line index is out of the range of the input string.");
        }

        Array.Resize(ref lines, lines.Length + 1);
        // After the resize the last slot is empty, so lines from the index onward move one place
        // right to free the target slot.
        Array.Copy(lines, lineIndexToInsert, lines, lineIndexToInsert + 1, lines.Length - lineIndexToInsert - 1);
        lines[lineIndexToInsert] = textToInsert;

        // All line endings in the result become Environment.NewLine, whatever the input used.
        return string.Join(Environment.NewLine, lines);
    }
}
