/*
 * Holds a title plus row and column strings; there is no logic.
 */
namespace Radzen.Server
{
    public class TemplateParameterGroup
    {
        public string Title { get; set; }
        public string Row { get; set; }
        public string Column { get; set; }
    }
}
