/*
 * Collects attributes for a component property through a fluent API. Each public builder creates
 * one attribute with new T(), applies its setup, appends it to a private list and returns the same
 * instance so that calls chain. Has, FindAttribute and AttributesOfType read that list by type.
 * Calling a builder twice adds two attributes, and FindAttribute then returns the first one added.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Radzen.Design
{
    public class PropertyDefinition
    {
        /// <summary>
        /// Kept in call order; duplicates are allowed and nothing removes entries.
        /// </summary>
        private readonly List<Attribute> attributes = new List<Attribute>();

        /// <summary>
        /// configure is optional, and without it the new attribute keeps its default property
        /// values.
        /// </summary>
        private PropertyDefinition WithAttribute<T>(Action<T> configure = null) where T : Attribute, new()
        {
            var attribute = new T();

            attributes.Add(attribute);

            if (configure != null)
            {
                configure(attribute);
            }

            return this;
        }

        public PropertyDefinition WithTypeArgumentList(string argument)
        {
            return WithAttribute<TypeArgumentPropertyListAttribute>(attribute =>
            {
                attribute.Argument = argument;
            });
        }

        public PropertyDefinition WithPropertyList(string name)
        {
            return WithAttribute<PropertyListAttribute>(attribute => attribute.Property = name);
        }

        public PropertyDefinition WithPathPicker()
        {
            return WithAttribute<PathPickerAttribute>();
        }

        public PropertyDefinition WithImagePicker()
        {
            return WithAttribute<ImagePickerAttribute>();
        }

        public PropertyDefinition WithIconPicker()
        {
            return WithAttribute<IconPickerAttribute>();
        }

        public PropertyDefinition WithNestedProperty(string name, string assemblyName, string type)
        {
            return WithAttribute<NestedPropertyAttribute>(attribute =>
            {
                attribute.Value = name;
                attribute.AssemblyName = assemblyName;
                attribute.Type = type;
            });
        }

        /// <summary>
        /// When display is omitted, Display stays null.
        /// </summary>
        public PropertyDefinition CollectionOf(string type, string display = null)
        {
            return WithAttribute<CollectionEditorAttribute>(collection =>
            {
                collection.Type = type;
                collection.Display = display;
            });
        }

        public PropertyDefinition Alias(string name)
        {
            return WithAttribute<AliasAttribute>(alias =>
            {
                alias.Value = name;
            });
        }

        public PropertyDefinition Container()
        {
            return WithAttribute<ContainerAttribute>();
        }

        public PropertyDefinition PersistIn(string name)
        {
            return WithAttribute<PersistAttribute>(persist =>
            {
                persist.Target = name;
            });
        }

        /// <summary>
        /// Uses "is T", so base types match too; for example, Has&lt;JsonAttribute&gt;() is true
        /// after WithIconPicker().
        /// </summary>
        public bool Has<T>() where T : Attribute
        {
            return attributes.Any(attribute => attribute is T);
        }

        /// <summary>
        /// Returns null when nothing matches, and the earliest added match when several do.
        /// </summary>
        public T FindAttribute<T>() where T : Attribute
        {
            return attributes.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Evaluated lazily, so it reflects attributes added after the call until it is enumerated.
        /// </summary>
        public IEnumerable<T> AttributesOfType<T>() where T : Attribute
        {
            return attributes.OfType<T>();
        }
    }
}
