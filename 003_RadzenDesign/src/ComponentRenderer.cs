using System;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Razor.Language;
using Microsoft.AspNetCore.Razor.Language.Intermediate;

namespace Radzen.Design
{
    /// <summary>
    /// Changes a component's design-time intermediate node before the page is generated, e.g. to
    /// give it sample data.
    /// </summary>
    public abstract class ComponentRenderer
    {
        public IDesignTimeContext Context { get; set; }

        public abstract IntermediateNodeReference Render(IntermediateNodeReference reference, ComponentIntermediateNode component);

        /// <summary>
        /// A RadzenErrorBoundary whose ChildContent is the component, so a component that throws
        /// shows the error in its place.
        /// </summary>
        public static IntermediateNode WrapInErrorBoundary(ComponentIntermediateNode component)
        {
            var boundary = new ComponentIntermediateNode { TagName = "RadzenErrorBoundary", TypeName = "Radzen.Server.RadzenErrorBoundary", Component = new Descriptor("Radzen.Server.RadzenErrorBoundary", "Radzen.Server") };
            var childContent = new ComponentChildContentIntermediateNode { TypeName = "Microsoft.AspNetCore.Components.RenderFragment" };

            boundary.Children.Add(Property("TagName", "System.String", null, new HtmlContentIntermediateNode(), TokenKind.Html, component.TagName));
            childContent.Children.Add(component);
            boundary.Children.Add(childContent);

            return boundary;
        }

        protected ComponentAttributeIntermediateNode FindProperty(ComponentIntermediateNode component, Func<ComponentAttributeIntermediateNode, bool> predicate)
        {
            return component.Attributes.FirstOrDefault(predicate);
        }

        /// <summary>
        /// The text of every token under the node: the literal of a markup value, the code of an
        /// expression or type argument.
        /// </summary>
        protected string GetContent(IntermediateNode node)
        {
            return string.Join(string.Empty, node.FindDescendantNodes<IntermediateToken>().Select(token => token.Content));
        }

        /// <summary>
        /// Adds the property, in place of one of the same name.
        /// </summary>
        protected void SetProperty(ComponentIntermediateNode component, ComponentAttributeIntermediateNode property)
        {
            var existing = FindProperty(component, node => node.AttributeName == property.AttributeName);

            if (existing != null)
            {
                component.Children.Remove(existing);
            }

            component.Children.Add(property);
        }

        protected ComponentAttributeIntermediateNode CreateProperty(ComponentIntermediateNode component, string name, string value, string typeName)
        {
            return Property(name, typeName, BoundAttributeOf(component, name, typeName), new HtmlContentIntermediateNode(), TokenKind.Html, value);
        }

        protected ComponentAttributeIntermediateNode CreateBoundProperty(ComponentIntermediateNode component, string name, string expression, string typeName)
        {
            return Property(name, typeName, BoundAttributeOf(component, name, typeName), new CSharpExpressionIntermediateNode(), TokenKind.CSharp, expression);
        }

        protected ComponentChildContentIntermediateNode CreateChildContent(string name, string typeName)
        {
            return new ComponentChildContentIntermediateNode { TypeName = typeName, BoundAttribute = new Attribute(name, typeName, "Components.ChildContent") };
        }

        /// <summary>
        /// A component of that type with no properties; SetTypeArgument declares its type
        /// parameters.
        /// </summary>
        protected ComponentIntermediateNode CreateComponent(string assemblyName, string typeName)
        {
            return new ComponentIntermediateNode { TagName = typeName.Split('<')[0].Split('.').Last(), TypeName = typeName, Component = new Descriptor(typeName, assemblyName) };
        }

        /// <summary>
        /// Declares the type parameter of a component made by CreateComponent. With a value the
        /// argument is given, without one the Razor compiler infers it from the properties.
        /// </summary>
        protected void SetTypeArgument(ComponentIntermediateNode component, string name, string value = null)
        {
            var descriptor = (Descriptor)component.Component;
            var attribute = new Attribute(name, "System.Type", "Components.TypeParameter");

            descriptor.Attributes.Add(attribute);
            descriptor.Values["Components.GenericTyped"] = bool.TrueString;

            if (value != null)
            {
                var property = new TagHelperPropertyIntermediateNode { AttributeName = name, BoundAttribute = attribute, TagHelper = descriptor };

                property.Children.Add(new IntermediateToken { Kind = TokenKind.CSharp, Content = value });
                component.Children.Add(new ComponentTypeArgumentIntermediateNode(property));
            }
        }

        /// <summary>
        /// The CLR type of the component among the loaded assemblies, its type parameters closed
        /// over object, or null.
        /// </summary>
        protected Type GetType(ComponentIntermediateNode component)
        {
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == component.Component.AssemblyName);
            var parameters = Regex.Match(component.TypeName, "<[^>]*>").Value;
            var type = assembly?.GetType(parameters.Length > 0 ? component.TypeName.Replace(parameters, $"`{parameters.Split(",").Length}") : component.TypeName);

            return type?.IsGenericTypeDefinition == true ? type.MakeGenericType(type.GetGenericArguments().Select(_ => typeof(object)).ToArray()) : type;
        }

        private static ComponentAttributeIntermediateNode Property(string name, string typeName, BoundAttributeDescriptor boundAttribute, IntermediateNode content, TokenKind kind, string value)
        {
            var property = new ComponentAttributeIntermediateNode { AttributeName = name, PropertyName = name, TypeName = typeName, BoundAttribute = boundAttribute, AttributeStructure = AttributeStructure.DoubleQuotes };

            content.Children.Add(new IntermediateToken { Kind = kind, Content = value });
            property.Children.Add(content);

            return property;
        }

        /// <summary>
        /// The component's own parameter of that name, else one typed as given; generic when the
        /// type names a type parameter of the component.
        /// </summary>
        private static BoundAttributeDescriptor BoundAttributeOf(ComponentIntermediateNode component, string name, string typeName)
        {
            var typeParameters = component.Component.BoundAttributes.Where(attribute => attribute.Metadata.ContainsKey("Components.TypeParameter")).Select(attribute => attribute.Name);

            return component.Component.BoundAttributes.FirstOrDefault(attribute => attribute.Name == name)
                ?? new Attribute(name, typeName, typeParameters.Any(parameter => Regex.IsMatch(typeName, $@"\b{parameter}\b")) ? "Components.GenericTyped" : null);
        }

        /// <summary>
        /// A component descriptor that SetTypeArgument can add type parameters to.
        /// </summary>
        private class Descriptor : TagHelperDescriptor
        {
            public Descriptor(string typeName, string assemblyName) : base("Components.Component")
            {
                Name = typeName;
                AssemblyName = assemblyName;
                BoundAttributes = Attributes;
                Metadata = Values;
                Values["Common.TypeName"] = typeName;
            }

            public List<BoundAttributeDescriptor> Attributes { get; } = new();

            public Dictionary<string, string> Values { get; } = new();
        }

        /// <summary>
        /// A component parameter with one metadata flag set, e.g. "Components.ChildContent".
        /// </summary>
        private class Attribute : BoundAttributeDescriptor
        {
            public Attribute(string name, string typeName, string flag) : base("Components.Component")
            {
                Name = name;
                TypeName = typeName;
                Metadata = flag == null ? new Dictionary<string, string>() : new Dictionary<string, string> { [flag] = bool.TrueString };
            }
        }
    }
}
