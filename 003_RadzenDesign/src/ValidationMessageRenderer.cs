using System.Linq;
using MSScript = Microsoft.AspNetCore.Razor.Language.Intermediate;

namespace Radzen.Design;

public class ValidationMessageRenderer : ComponentRenderer
{
    public override MSScript.IntermediateNodeReference Render(MSScript.IntermediateNodeReference reference, MSScript.ComponentIntermediateNode component)
    {
        // Replaced by a plain div so the message shows without a real edit context.
        var replacement = new MSScript.MarkupElementIntermediateNode { TagName = "div" };
        var htmlAttributeIntermediateNode = new MSScript.HtmlAttributeIntermediateNode { AttributeName = "class" };
        var csharpExpressionAttributeValueIntermediateNode = new MSScript.CSharpExpressionAttributeValueIntermediateNode();
        // An interpolated-string expression, so it renders as the literal class
        // validation-message.
        var iToken = new MSScript.IntermediateToken() { Content = "$\"validation-message\"", Kind = MSScript.TokenKind.CSharp };

        var markupBlockIntermediateNode = new MSScript.MarkupBlockIntermediateNode() { Content = "ValidationMessage" };

        csharpExpressionAttributeValueIntermediateNode.Children.Add(iToken);
        htmlAttributeIntermediateNode.Children.Add(csharpExpressionAttributeValueIntermediateNode);
        replacement.Children.Add(htmlAttributeIntermediateNode);
        replacement.Children.Add(markupBlockIntermediateNode);

        // Style is matched case-insensitively and its name normalized so the div gets a valid
        // lowercase style attribute.
        var attribute = component.Children.OfType<MSScript.ComponentAttributeIntermediateNode>().FirstOrDefault(attribute => attribute.AttributeName.Equals("style", StringComparison.OrdinalIgnoreCase));
        if (attribute != null)
        {
            attribute.AttributeName = "style";
            replacement.Children.Add(attribute);
        }

        return reference.Replace(replacement);
    }
}
