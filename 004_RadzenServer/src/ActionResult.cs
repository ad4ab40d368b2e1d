/*
 * Holds a TextRange together with a string of text, as a plain data holder with no behavior of its
 * own.
 */
using System;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.QuickInfo;
using Microsoft.CodeAnalysis.Text;
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using Microsoft.CodeAnalysis.Razor;
using Microsoft.AspNetCore.Razor.Language;
using Microsoft.AspNetCore.Razor.Language.Syntax;
using Microsoft.CodeAnalysis.Host;

namespace Radzen.Server;

public class ActionResult
{
    public TextRange Range { get; set; }
    public string Text { get; set; }
}
