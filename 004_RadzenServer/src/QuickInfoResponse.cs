/*
 * Result of GetQuickInfo, whose Markdown stays null when no hover text was built.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.QuickInfo;

namespace Radzen.Server;

public class QuickInfoResponse
{
    public string Markdown { get; set; }
}
