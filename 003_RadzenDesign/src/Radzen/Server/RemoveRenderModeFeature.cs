/*
 * Razor optimization pass that removes render-mode markup from the primary method. Any C#
 * expression or HTML content node directly under that method with a child token equal to
 * "rendermode" or containing "Interactive" is removed. Only direct children of those top-level
 * nodes are checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Razor.Language;
using Microsoft.AspNetCore.Razor.Language.Extensions;
using Microsoft.AspNetCore.Razor.Language.Intermediate;

namespace Radzen.Server
{
    public class RemoveRenderModeFeature: IntermediateNodePassBase, IRazorOptimizationPass
    {
        public override int Order => 48;

        protected override void ExecuteCore(RazorCodeDocument codeDocument, DocumentIntermediateNode documentNode)
        {
            var primaryMethod = documentNode.FindPrimaryMethod();

            // ToList copies the candidates, so removing them from Children inside the loop is
            // allowed.
            var nodes = primaryMethod.Children.Where(child => child is CSharpExpressionIntermediateNode || child is HtmlContentIntermediateNode).ToList();

            foreach (var node in nodes)
            {
                if (node.Children.Any(childNode =>
                {
                    return childNode is IntermediateToken token && (token.Content == "rendermode" || token.Content.Contains("Interactive"));
                }))
                {
                    primaryMethod.Children.Remove(node);
                }
            }
        }
    }
}
