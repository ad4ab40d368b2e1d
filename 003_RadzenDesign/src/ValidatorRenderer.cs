/*
 * Turns a validator component into a div that shows its error text with Radzen message classes. If
 * a Popup attribute exists, its own token becomes the class value, re-pointed through reflection
 * to a ContentFactory. That factory yields an interpolated string that adds rz-message-popup when
 * the Popup expression is true. Without Popup, a fixed class token is used. A style attribute is
 * carried over. The text comes from the Text attribute or, if there is none, from the Text
 * property of a fresh instance of the component's type.
 */
using Microsoft.AspNetCore.Razor.Language.Intermediate;
using System.Linq;
using System.Reflection;

namespace Radzen.Design;

public class ValidatorRenderer : ComponentRenderer
{
    public override IntermediateNodeReference Render(IntermediateNodeReference reference, ComponentIntermediateNode component)
    {
        var replacement = new MarkupElementIntermediateNode { TagName = "div" };
        var htmlAttributeIntermediateNode = new HtmlAttributeIntermediateNode { AttributeName = "class" };

        var popupAttribute = component.Children.OfType<ComponentAttributeIntermediateNode>().FirstOrDefault(attribute => attribute.PropertyName == "Popup");
        // Read before the token's Content is cleared below, and captured by the factory lambda.
        // E.g. Popup="true" gives a class expression containing (true ? " rz-message-popup": "").
        var popupExpression = popupAttribute?.FindDescendantNodes<IntermediateToken>().FirstOrDefault()?.Content ?? "false";
        var csharpExpressionAttributeValueIntermediateNode = new CSharpExpressionAttributeValueIntermediateNode();
        var token = popupAttribute?.FindDescendantNodes<IntermediateToken>().FirstOrDefault();
        var contentFactoryProperty = token?.GetType().GetProperty("ContentFactory");

        if (token != null)
        {
            // Content is cleared so the factory supplies the text. The token object is reused as
            // the class value of the div instead of serving as the Popup value.
            token.Content = null;
            contentFactoryProperty.SetValue(token, new System.Func<object, string>(node => $"$\"rz-message rz-messages-error{{({popupExpression} ? \" rz-message-popup\": \"\")}}\""));
        }
        else
        {
            // Without Popup the class is a fixed interpolated string with no popup class.
            token = new IntermediateToken() { Content = "$\"rz-message rz-messages-error\"", Kind = TokenKind.CSharp };
        }

        csharpExpressionAttributeValueIntermediateNode.Children.Add(token);
        htmlAttributeIntermediateNode.Children.Add(csharpExpressionAttributeValueIntermediateNode);
        replacement.Children.Add(htmlAttributeIntermediateNode);
        // Style is handled as for validation messages: matched ignoring case, renamed to lowercase
        // and placed on the div.
        var attribute = component.Children.OfType<ComponentAttributeIntermediateNode>().FirstOrDefault(attribute => attribute.AttributeName.Equals("style", StringComparison.OrdinalIgnoreCase));
        if (attribute != null)
        {
            attribute.AttributeName = "style";
            replacement.Children.Add(attribute);
        }

        var textAttribute = component.Children.OfType<ComponentAttributeIntermediateNode>().FirstOrDefault(attribute => attribute.AttributeName == "Text");
        if (textAttribute != null)
        {
            // A C# expression Text becomes a new expression node holding the text GetContent
            // returns, keeping the attribute's source position.
            if (textAttribute.Children.FirstOrDefault() is CSharpExpressionIntermediateNode)
            {
                var element = new CSharpExpressionIntermediateNode { Source = textAttribute.Source };

                var expression = GetContent(textAttribute);
                element.Children.Add(new IntermediateToken() { Content = expression, Kind = TokenKind.CSharp });

                replacement.Children.Add(element);
            }

            // Literal HTML text is reused as is; any other first child type adds no text.
            if (textAttribute.Children.FirstOrDefault() is HtmlContentIntermediateNode)
            {
                replacement.Children.Add(textAttribute.Children.FirstOrDefault());
            }
        }
        else
        {
            // This is the ComponentRenderer helper taking the component, not object.GetType; a
            // null result leaves the div without text.
            var type = GetType(component);
            if (type != null)
            {
                // The instance is built with a parameterless constructor so that its Text, as that
                // constructor leaves it, can be shown.
                var instance = Activator.CreateInstance(type);
                if (instance != null)
                {
                    var textProperty = type.GetProperty("Text");
                    // Interpolation turns a null Text into an empty string.
                    var textValue = $"{textProperty.GetValue(instance)}";

                    var htmlIntermediateNode = new HtmlContentIntermediateNode
                    {
                    };
                    htmlIntermediateNode.Children.Add(new IntermediateToken()
                    {
                        Content = textValue,
                        Kind = TokenKind.Html
                    });

                    replacement.Children.Add(htmlIntermediateNode);
                }
            }
        }

        return reference.Replace(replacement);
    }
}
