/*
 * One entry of TemplateParameter.Values: display text, an untyped value and a description.
 */
namespace Radzen.Server
{
    public class TemplateParameterValue
    {
        public string Text { get; set; }

        public object Value { get; set; }

        public string Description { get; set; }
    }
}
