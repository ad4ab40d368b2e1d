/*
 * Describes one component for the designer as a fluent builder that holds a title, a source
 * template, an optional renderer, per-property definitions kept in the base container, and extra
 * attributes. Each With method sets one value and returns the same definition so calls chain.
 */
using System.Collections.Generic;

namespace Radzen.Design
{
    public class ComponentDefinition : CanHide<PropertyDefinition, ComponentDefinition>
    {
        public string Title { get; private set; }

        public string Source { get; private set; }

        public ComponentRenderer Renderer { get; private set; }

        public IEnumerable<KeyValuePair<string, PropertyDefinition>> Properties => items;

        public IEnumerable<System.Attribute> Attributes => attributes;

        private readonly List<System.Attribute> attributes = new List<System.Attribute>();

        public ComponentDefinition WithProperty(string name, System.Action<PropertyDefinition> configure) => Add(name, configure);

        public ComponentDefinition WithRenderer<T>() where T: ComponentRenderer, new()
        {
            Renderer = new T();

            return this;
        }

        /// <summary>
        /// The attribute is added to the list before configure runs, so configure sets its fields
        /// on the stored instance.
        /// </summary>
        private ComponentDefinition WithAttribute<T>(System.Action<T> configure) where T: System.Attribute, new()
        {
            var attribute = new T();

            attributes.Add(attribute);

            configure(attribute);

            return this;
        }

        /// <summary>
        /// Interactive records the selector on an InteractiveAttribute in Attributes.
        /// </summary>
        public ComponentDefinition Interactive(string selector) => WithAttribute<InteractiveAttribute>(attribute => attribute.Selector = selector);

        public ComponentDefinition WithSource(string source)
        {
            Source = source;

            return this;
        }

        public ComponentDefinition WithTitle(string title)
        {
            Title = title;

            return this;
        }

        /// <summary>
        /// Returns null rather than throwing when no property with that name was added.
        /// </summary>
        public PropertyDefinition FindProperty(string name)
        {
            if (TryGet(name, out PropertyDefinition property))
            {
                return property;
            }

            return null;
        }
    }
}
