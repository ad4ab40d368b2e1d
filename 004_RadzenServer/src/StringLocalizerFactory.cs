using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Localization;

namespace Radzen.Server;

public class StringLocalizerFactory : IStringLocalizerFactory
{
    private readonly ProjectContext context;
    private readonly ConcurrentDictionary<string, StringLocalizer> localizerCache = new();

    public StringLocalizerFactory(ProjectContext context)
    {
        this.context = context;
    }

    /// <summary>
    /// Gets the resource file path prefix inside the project for the given type.
    /// </summary>
    /// <param name="typeInfo">Any calling type.</param>
    /// <returns>The expected resource prefix.</returns>
    protected virtual string GetResourcePrefix(TypeInfo typeInfo)
    {
        if (typeInfo == null)
        {
            throw new ArgumentNullException(nameof(typeInfo));
        }

        // Removes the default namespace plus its dot from the start of the full name; for
        // example, App.Pages.Index with default namespace App becomes Pages.Index.
        var prefix = context.Project.DefaultNamespace + ".";
        var baseName = typeInfo.FullName.StartsWith(prefix) ? typeInfo.FullName.Substring(prefix.Length) : typeInfo.FullName;

        // Remaining dots become folders, so Pages.Index maps to ProjectPath/Pages/Index.
        return Path.Combine(context.ProjectPath, baseName.Replace('.', Path.DirectorySeparatorChar));
    }

    public IStringLocalizer Create(Type resourceSource)
    {
        if (resourceSource == null)
        {
            throw new ArgumentNullException(nameof(resourceSource));
        }

        // The cache is keyed by type and UI culture, so a later CurrentUICulture reads its own
        // file.
        var key = resourceSource.AssemblyQualifiedName + "|" + CultureInfo.CurrentUICulture.Name;

        if (!localizerCache.TryGetValue(key, out var localizer))
        {
            var typeInfo = resourceSource.GetTypeInfo();

            var baseName = GetResourcePrefix(typeInfo);

            localizer = CreateStringLocalizer(baseName);
            // Two threads may both miss and build a localizer; the last write wins.
            localizerCache[key] = localizer;
        }

        return localizer;
    }

    public IStringLocalizer Create(string baseName, string location)
    {
        if (baseName == null)
        {
            throw new ArgumentNullException(nameof(baseName));
        }

        if (location == null)
        {
            throw new ArgumentNullException(nameof(location));
        }

        throw new NotImplementedException();
    }

    private StringLocalizer CreateStringLocalizer(string baseName)
    {
        var culture = CultureInfo.CurrentUICulture.Name;

        // Only the exact culture file is named, for example Index.fr-FR.resx, and Index.resx for
        // the invariant culture; there is no fallback to the neutral or default file.
        return new StringLocalizer(culture == "" ? baseName + ".resx" : baseName + "." + culture + ".resx");
    }
}
