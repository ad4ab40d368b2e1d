using Microsoft.AspNetCore.Razor.Language.Intermediate;
using System.Linq;
using System.Reflection;
using MSScript = Microsoft.AspNetCore.Razor.Language.Intermediate;

namespace Radzen.Design;

/// <summary>
/// Replaces a validator with a static error-message div for preview.
/// </summary>
public class ValidatorRenderer : ComponentRenderer
{
    public override MSScript.IntermediateNodeReference Render(MSScript.IntermediateNodeReference reference, MSScript.ComponentIntermediateNode component)
    {
        var replacement = new MSScript.MarkupElementIntermediateNode { TagName = "div" };
        var htmlAttributeIntermediateNode = new MSScript.HtmlAttributeIntermediateNode { AttributeName = "class" };

        var popupAttribute = component.Children.OfType<MSScript.ComponentAttributeIntermediateNode>().FirstOrDefault(attribute => attribute.PropertyName == "Popup");
        // Without a Popup attribute the expression defaults to false, leaving out the popup class.
        var popupExpression = popupAttribute?.FindDescendantNodes<MSScript.IntermediateToken>().FirstOrDefault()?.Content ?? "false";
        var csharpExpressionAttributeValueIntermediateNode = new MSScript.CSharpExpressionAttributeValueIntermediateNode();
        var iToken = popupAttribute?.FindDescendantNodes<MSScript.IntermediateToken>().FirstOrDefault();
        // ContentFactory is set through reflection, so the token produces its content lazily from
        // the captured popup expression.
        var contentFactoryProperty = iToken?.GetType().GetProperty("ContentFactory");

        if (iToken != null)
        {
            // Content is cleared so the factory's value is the one used.
            iToken.Content = null;
            // The emitted expression adds rz-message-popup only when the popup expression is true
            // at runtime.
            contentFactoryProperty.SetValue(iToken, new System.Func<object, string>(node => $"$\"rz-message rz-messages-error{{({popupExpression} ? \" rz-message-popup\": \"\")}}\""));
        }
        else
        {
            // No Popup attribute means a fixed class with no popup variant.
            iToken = new MSScript.IntermediateToken() { Content = "$\"rz-message rz-messages-error\"", Kind = MSScript.TokenKind.CSharp };
        }

        csharpExpressionAttributeValueIntermediateNode.Children.Add(iToken);
        htmlAttributeIntermediateNode.Children.Add(csharpExpressionAttributeValueIntermediateNode);
        replacement.Children.Add(htmlAttributeIntermediateNode);
        var attribute = component.Children.OfType<MSScript.ComponentAttributeIntermediateNode>().FirstOrDefault(attribute => attribute.AttributeName.Equals("style", StringComparison.OrdinalIgnoreCase));
        if (attribute != null)
        {
            attribute.AttributeName = "style";
            replacement.Children.Add(attribute);
        }

        var textAttribute = component.Children.OfType<MSScript.ComponentAttributeIntermediateNode>().FirstOrDefault(attribute => attribute.AttributeName == "Text");
        if (textAttribute != null)
        {
            // An expression Text is re-emitted as a C# expression so it is evaluated, not shown as
            // source.
            if (textAttribute.Children.FirstOrDefault() is MSScript.CSharpExpressionIntermediateNode)
            {
                var element = new MSScript.CSharpExpressionIntermediateNode { Source = textAttribute.Source };

                var t1 = GetContent(textAttribute);
                element.Children.Add(new MSScript.IntermediateToken() { Content = t1, Kind = MSScript.TokenKind.CSharp });

                replacement.Children.Add(element);
            }

            // Literal Text is moved over unchanged.
            if (textAttribute.Children.FirstOrDefault() is MSScript.HtmlContentIntermediateNode)
            {
                replacement.Children.Add(textAttribute.Children.FirstOrDefault());
            }
        }
        else
        {
            var type = GetType(component);
            if (type != null)
            {
                // Without a Text attribute, the component's default Text is read from a new
                // instance of its type.
                var instance = Activator.CreateInstance(type);
                if (instance != null)
                {
                    var defaultTextValue = type.GetProperty("Text");
                    // Interpolation turns a null Text into an empty string.
                    var textValue = $"{defaultTextValue.GetValue(instance)}";

                    var htmlIntermediateNode = new MSScript.HtmlContentIntermediateNode
                    {
                    };
                    htmlIntermediateNode.Children.Add(new MSScript.IntermediateToken()
                    {
                        Content = textValue,
                        Kind = MSScript.TokenKind.Html
                    });

                    replacement.Children.Add(htmlIntermediateNode);
                }
            }
        }

        return reference.Replace(replacement);
    }
}
