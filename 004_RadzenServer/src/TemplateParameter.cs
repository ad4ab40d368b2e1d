/*
 * Describes one template parameter: its default, type, labels, visibility, condition, choice
 * values and assorted flags. Copy produces a new instance from the current property values.
 */
namespace Radzen.Server
{
    public class TemplateParameter
    {
        public object Default { get; set; }
        public string Type { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool Hidden { get; set; }
        public bool HiddenInVisualStudio { get; set; }
        public string Role { get; set; }
        public string Condition { get; set; }
        public int Group { get; set; }
        public TemplateParameterValue[] Values { get; set; }
        public string Data { get; set; }
        public string Member { get; set; }

        public bool Optional { get; set; }

        public bool Commercial { get; set; }

        /// <summary>
        /// Trial starts as true, while every other bool here starts as false.
        /// </summary>
        public bool Trial { get; set; } = true;

        public string Url { get; set; }

        public bool ReadOnly { get; set; }

        public string Xml { get; set; }

        public bool Advanced { get; set; }

        public string Multiple { get; set; }

        public bool IncludeInSettings { get; set; }

        /// <summary>
        /// Copy is shallow: the Values array and the Default object are shared with the original,
        /// so editing an element of Values through either instance shows in both.
        /// </summary>
        public TemplateParameter Copy()
        {
            return new()
            {
                Default = Default,
                Type = Type,
                Title = Title,
                Description = Description,
                Hidden = Hidden,
                Role = Role,
                Condition = Condition,
                Group = Group,
                Values = Values,
                Data = Data,
                Member = Member,
                Optional = Optional,
                Commercial = Commercial,
                Url = Url,
                Trial = Trial,
                ReadOnly = ReadOnly,
                Xml = Xml,
                Advanced = Advanced,
                Multiple = Multiple,
                IncludeInSettings = IncludeInSettings
            };
        }
    }
}
