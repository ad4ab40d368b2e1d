/*
 * Replaces a validation message component with a plain div. The div's class is validation-message
 * and its text is the literal ValidationMessage, and any style attribute is carried over. The
 * nodes nest as div, then class attribute, then C# expression value, then token.
 */
using System.Linq;
using Microsoft.AspNetCore.Razor.Language.Intermediate;

namespace Radzen.Design;

public class ValidationMessageRenderer : ComponentRenderer
{
    public override IntermediateNodeReference Render(IntermediateNodeReference reference, ComponentIntermediateNode component)
    {
        var replacement = new MarkupElementIntermediateNode { TagName = "div" };
        var htmlAttributeIntermediateNode = new HtmlAttributeIntermediateNode { AttributeName = "class" };
        var csharpExpressionAttributeValueIntermediateNode = new CSharpExpressionAttributeValueIntermediateNode();
        // The token is C# source for an interpolated string literal, so the class renders as the
        // text validation-message.
        var token = new IntermediateToken() { Content = "$\"validation-message\"", Kind = TokenKind.CSharp };

        var markupBlockIntermediateNode = new MarkupBlockIntermediateNode() { Content = "ValidationMessage" };

        csharpExpressionAttributeValueIntermediateNode.Children.Add(token);
        htmlAttributeIntermediateNode.Children.Add(csharpExpressionAttributeValueIntermediateNode);
        replacement.Children.Add(htmlAttributeIntermediateNode);
        replacement.Children.Add(markupBlockIntermediateNode);

        // The attribute is matched ignoring case and renamed to lowercase style so it becomes the
        // HTML attribute. The same node instance is reused in the div.
        var attribute = component.Children.OfType<ComponentAttributeIntermediateNode>().FirstOrDefault(attribute => attribute.AttributeName.Equals("style", StringComparison.OrdinalIgnoreCase));
        if (attribute != null)
        {
            attribute.AttributeName = "style";
            replacement.Children.Add(attribute);
        }

        return reference.Replace(replacement);
    }
}
