/*
 * Turns a Razor intermediate-node tree into one compact JSON description of its markup elements,
 * text, expressions and components. The JSON carries source positions, tree paths and, via
 * reflection and metadata, property types, defaults, enum values and type arguments. Serialize
 * takes a path and a line/column offset from a template-container root, builds a Visitor over a
 * memory stream, lets the root accept it and returns the flushed UTF-8 text. The walk shares
 * mutable state: the path stack is pushed and popped around each child, the bindable flag is set
 * just before an attribute is written and cleared after, and a component stack lets child content
 * find its owner.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Razor.Language;
using Microsoft.AspNetCore.Razor.Language.Intermediate;
using Microsoft.CodeAnalysis;
using Radzen.Design;
using System.Collections;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;

#nullable enable

namespace Radzen.Server
{
    /// <summary>
    /// Walks nodes by double dispatch: a node's Accept calls the matching Visit override here,
    /// which writes JSON and decides which children to descend into. Node types without an override
    /// fall back to VisitDefault.
    /// </summary>
    public class Visitor : IntermediateNodeWalker
    {
        /// <summary>
        /// One writer is shared with the directive-attribute visitors created below, so their
        /// output lands inside whatever object or array is open here at that moment.
        /// </summary>
        protected readonly Utf8JsonWriter writer;
        /// <summary>
        /// Full Razor text. Attribute locations read the character just before a value from it to
        /// detect quoting, so span AbsoluteIndex values must index into this exact string.
        /// </summary>
        protected readonly string source;
        /// <summary>
        /// Components currently being written, innermost on top. VisitComponent pushes and pops
        /// around its whole body, and VisitComponentChildContent peeks to find the owner of a child
        /// content.
        /// </summary>
        readonly Stack<ComponentIntermediateNode> components = new Stack<ComponentIntermediateNode>();
        /// <summary>
        /// Child indexes from the root to the current node, with the deepest index on top;
        /// WritePath reverses it into root-first order. The stack belongs to the caller and is
        /// mutated during the walk.
        /// </summary>
        readonly Stack<int> path;
        /// <summary>
        /// Added to every written line index. It is 0 unless the root is a template container with
        /// a numeric Line attribute.
        /// </summary>
        readonly int line;
        /// <summary>
        /// Added to start positions, but only on templateLine. It is 0 unless the root is a
        /// template container with a numeric Column attribute.
        /// </summary>
        readonly int column;
        /// <summary>
        /// Caller-owned set that collects the comma-joined path of every element, text, expression
        /// and component written, including paths from earlier visitors that share the set.
        /// </summary>
        readonly ISet<string> visitedPaths;
        /// <summary>
        /// Maps an attribute's C# expression text to a type symbol. It is used only for generic
        /// components that have no explicit type arguments.
        /// </summary>
        readonly Func<string, ITypeSymbol> infer;
        readonly Reflector reflector;
        /// <summary>
        /// Set by whoever calls an attribute's Accept and cleared right after, because the
        /// attribute visitors read it to emit "bindable": true. If it stayed set, later attributes
        /// would be marked as well.
        /// </summary>
        bool bindable;
        /// <summary>
        /// Line index of a template container's Template content. The initial -1 matches no
        /// LineIndex, so no column shift happens until VisitComponent sets it.
        /// </summary>
        int templateLine = -1;

        public Visitor(Func<string, ITypeSymbol> infer, Stream stream, string source, Stack<int> path, int line, int column, ISet<string> visitedPaths)
        {
            this.writer = new Utf8JsonWriter(stream, new JsonWriterOptions
            {
                Indented = false,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });

            this.source = source;
            this.path = path;
            this.line= line;
            this.column = column;
            this.visitedPaths = visitedPaths;
            this.infer = infer;

            reflector = new Reflector();
        }

        /// <summary>
        /// A method declaration becomes one JSON object with a children array. Namespace and class
        /// declarations add no object of their own, so the rendered content surfaces directly under
        /// the document's children.
        /// </summary>
        public override void VisitMethodDeclaration(MethodDeclarationIntermediateNode node)
        {
            writer.WriteStartObject();
            WriteChildren(node);
            writer.WriteEndObject();
        }

        /// <summary>
        /// C# code blocks and statements produce no output; only expressions appear in the JSON,
        /// through VisitCSharpExpression.
        /// </summary>
        public override void VisitCSharpCode(CSharpCodeIntermediateNode node)
        {
        }

        /// <summary>
        /// Writes children in Sort order, with child content last. When writeArray is false no
        /// "children" array is opened, so each child's output goes into whatever array the caller
        /// already has open. When no child passes the predicate, nothing is written, not even an
        /// empty array.
        /// </summary>
        protected void WriteChildren(IntermediateNode node, bool writeArray = true, Func<IntermediateNode, bool>? predicate = null)
        {
            var children = predicate != null ? node.Children.Where(predicate) : node.Children;

            if (children.Any())
            {
                if (writeArray)
                {
                    writer.WriteStartArray("children");
                }

                var nodes = Sort(children);

                foreach (var child in nodes)
                {
                    child.Accept(this);
                }

                if (writeArray)
                {
                    writer.WriteEndArray();
                }
            }
        }

        /// <summary>
        /// True only when the node has exactly one child, that child is a token, and the token is
        /// empty or whitespace, such as the line break between two tags. Text with several tokens
        /// is not treated as whitespace.
        /// </summary>
        public static bool IsWhiteSpace(IntermediateNode node)
        {
            return node.Children.Count == 1 && node.Children[0] is IntermediateToken token && string.IsNullOrWhiteSpace(token.Content);
        }

        void WriteStart(int line, int start)
        {
            if (templateLine == line)
            {
                start += column;
            }

            writer.WriteNumber("start", start);
        }

        /// <summary>
        /// Writes the common location triple: start (possibly column-shifted), line shifted by the
        /// line offset, and the span length unchanged.
        /// </summary>
        void WriteLocation(SourceSpan span)
        {
            WriteStart(span.LineIndex, span.CharacterIndex);
            writer.WriteNumber("line", span.LineIndex + line);
            writer.WriteNumber("length", span.Length);
        }

        protected void WriteLocation(IntermediateNode node)
        {
            if (node.Source != null)
            {
                WriteLocation(node.Source.Value);
            }
        }

        /// <summary>
        /// Child content without a source span still gets the placeholder location -1/-1/0, the
        /// same triple used for unset properties.
        /// </summary>
        void WriteLocation(ComponentChildContentIntermediateNode node)
        {
            if (node.Source != null)
            {
                WriteLocation(node.Source.Value);
            }
            else
            {
                writer.WriteNumber("start", -1);
                writer.WriteNumber("line", -1);
                writer.WriteNumber("length", 0);
            }
        }

        /// <summary>
        /// Markup blocks whose content begins with the literal "&lt;!--Radzen" produce nothing. Any
        /// other block becomes an object with its location and its raw content as "value".
        /// </summary>
        public override void VisitMarkupBlock(MarkupBlockIntermediateNode node)
        {
            if (!node.Content.StartsWith("<!--Radzen"))
            {
                writer.WriteStartObject();
                WriteLocation(node);
                writer.WriteString("value", node.Content);
                writer.WriteEndObject();
            }
        }

        /// <summary>
        /// Stack enumeration runs from the top down, so Reverse yields root-first order: pushes 0
        /// then 2 write [0,2] and record "0,2". For a template container the top entry is dropped
        /// first: pushes 0,2,1 enumerate as 1,2,0, skip to 2,0 and reverse to [0,2].
        /// </summary>
        void WritePath(bool isTemplateContainer = false)
        {
            writer.WriteStartArray("path");

            var path = this.path.Reverse();

            if (isTemplateContainer)
            {
                path = this.path.ToList().Skip(1).Reverse();
            }

            foreach (int part in path)
            {
                writer.WriteNumberValue(part);
            }

            // The same lazy sequence is enumerated again here. The stack does not change in
            // between, so the recorded key matches the array just written.
            visitedPaths.Add(string.Join(",", path));

            writer.WriteEndArray();
        }

        /// <summary>
        /// Writes one markup element: location, tag name, path, a properties array built from its
        /// attribute children, then a children array of its serializable content. Each attribute
        /// name is written once; a later attribute whose name was already seen is skipped.
        /// </summary>
        public override void VisitMarkupElement(MarkupElementIntermediateNode node)
        {
            writer.WriteStartObject();
            WriteLocation(node);
            writer.WriteString("tagName", node.TagName);
            WritePath();
            var attributeNames = new HashSet<string>();

            writer.WriteStartArray("properties");

            foreach (var attribute in node.Children)
            {
                // Attributes that carry an EventUpdatesAttributeName are not written here and do
                // not count as seen.
                if (attribute is HtmlAttributeIntermediateNode htmlAttribute && htmlAttribute.EventUpdatesAttributeName == null)
                {
                    // The attribute's own name is used when it has no original-name annotation.
                    var attributeName = htmlAttribute.Annotations[ComponentMetadata.Common.OriginalAttributeName] as string ?? htmlAttribute.AttributeName;

                    if (!attributeNames.Contains(attributeName))
                    {
                        attributeNames.Add(attributeName);

                        // A plain value attribute is written as bindable. The flag is cleared as
                        // soon as the attribute has been written.
                        if (htmlAttribute.AttributeName == "value")
                        {
                            bindable = true;
                        }

                        htmlAttribute.Accept(this);

                        bindable = false;
                    }
                }

                if (attribute is TagHelperDirectiveAttributeIntermediateNode directiveAttribute)
                {
                    var attributeName = directiveAttribute.OriginalAttributeName;

                    if (!attributeNames.Contains(attributeName))
                    {
                        attributeNames.Add(attributeName);

                        // The @bind directive and its @bind-xxx forms reach the directive visitor
                        // as bindable. That visitor writes through the same writer into the open
                        // properties array.
                        if (directiveAttribute.OriginalAttributeName.StartsWith("@bind"))
                        {
                            bindable = true;
                        }

                        directiveAttribute.Accept(new TagHelperDirectiveAttributeIntermediateNodeVisitor(writer, source, bindable, line: line));

                        bindable = false;
                    }
                }

                if (attribute is TagHelperDirectiveAttributeParameterIntermediateNode parameterNode)
                {
                    var attributeName = parameterNode.OriginalAttributeName;

                    if (!attributeNames.Contains(attributeName))
                    {
                        attributeNames.Add(attributeName);

                        // The parameter visitor needs the element's own source span. Without one,
                        // the parameter name is still marked as seen but nothing is written for
                        // it.
                        if (node.Source != null)
                        {
                            parameterNode.Accept(new TagHelperDirectiveAttributeParameterIntermediateNodeVisitor(writer, source, node.Source.Value, line: line));
                        }

                        bindable = false;
                    }
                }
            }

            // An input with no value attribute and no @bind or @bind-value still gets an unset,
            // bindable "value" property of type System.String. It carries the placeholder location
            // and is appended after the real attributes.
            if (node.TagName == "input" && !attributeNames.Contains("value") && !attributeNames.Contains("@bind-value") && !attributeNames.Contains("@bind"))
            {
                WriteUnsetProperty("value", "System.String", true);
            }

            writer.WriteEndArray();

            // Only serializable children are written, and each is pushed as its index in this
            // filtered list, so whitespace-only text and attribute nodes shift no paths. Example:
            // children whitespace, span, whitespace, b give the span path ending 0 and the b path
            // ending 1.
            var children = node.Children.Where(Serializable).ToArray();

            if (children.Any())
            {
                writer.WriteStartArray("children");

                for (int i = 0; i < children.Length; i++)
                {
                    IntermediateNode child = children[i];

                    this.path.Push(i);

                    // Visit dispatches through the child's Accept to the matching override, which
                    // reads the index just pushed when it writes its path.
                    Visit(child);

                    this.path.Pop();
                }

                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Writes a property that has no attribute in the markup: start and line -1 and length 0.
        /// "bindable" appears only when it is true.
        /// </summary>
        void WriteUnsetProperty(string name, string type, bool bindable)
        {
            writer.WriteStartObject();
            writer.WriteString("name", name);
            writer.WriteString("type", type);
            writer.WriteNumber("start", -1);
            writer.WriteNumber("line", -1);
            writer.WriteNumber("length", 0);

            if (bindable)
            {
                writer.WriteBoolean("bindable", bindable);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Writes one explicit type argument as an object: its location, the type parameter name,
        /// and the text TokenVisitor.Serialize makes from its tokens as "value".
        /// </summary>
        public override void VisitComponentTypeArgument(ComponentTypeArgumentIntermediateNode node)
        {
            writer.WriteStartObject();
            WriteLocation(node);
            writer.WriteString("name", node.TypeParameterName);
            writer.WriteString("value", TokenVisitor.Serialize(node.Children));
            writer.WriteEndObject();
        }

        /// <summary>
        /// Decides which nodes count as children: non-whitespace text, C# expressions, components
        /// and markup elements. Attributes, child content, type arguments and every other node type
        /// are excluded, which also keeps them out of the path indexes.
        /// </summary>
        public static bool Serializable(IntermediateNode node)
        {
            if (node is HtmlContentIntermediateNode html)
            {
                return !IsWhiteSpace(html);
            }

            return node is CSharpExpressionIntermediateNode || node is ComponentIntermediateNode || node is MarkupElementIntermediateNode;
        }

        /// <summary>
        /// Writes the fields of a child-content property into an object the caller has already
        /// opened. These are location, name, type, the parameter name when the content is
        /// parameterized, metadata attributes looked up on the owning component (the top of the
        /// component stack), and then a children array.
        /// </summary>
        public void VisitComponentChildContent(ComponentChildContentIntermediateNode node, IEnumerable<NestedPropertyAttribute>? componentProperties)
        {
            WriteLocation(node);
            writer.WriteString("name", node.AttributeName);
            writer.WriteString("type", node.TypeName);

            if (node.IsParameterized)
            {
                writer.WriteString("parameterName", node.ParameterName);
            }

            var component = components.Peek();

            AssemblyMetadata.WriteAttributes(component.Component.AssemblyName, component.TypeName, node.AttributeName, writer);

            var children = node.Children.Where(Serializable).ToList();

            // The children array is opened when there is real content or any nested-property
            // metadata, so declared nested properties appear even when the content is empty.
            if (children.Any() || (componentProperties != null && componentProperties.Any()))
            {
                writer.WriteStartArray("children");

                // Each serializable child is pushed as its index in the filtered list while it is
                // visited, matching the indexing used for markup elements.
                for (int i = 0; i < children.Count; i++)
                {
                    var child = children[i];

                    this.path.Push(i);

                    Visit(child);

                    this.path.Pop();
                }

                if (componentProperties != null)
                {
                    // Nested properties whose tag name already appears as a child component are
                    // dropped, so only the missing ones are appended as placeholders after the
                    // real children. Example: metadata for tags A and B, with an A component
                    // present, appends only B.
                    componentProperties = componentProperties.Where(property => !children.Any(child => child is ComponentIntermediateNode component && component.TagName == property.TagName));

                    WriteNestedProperties(componentProperties!);
                }

                writer.WriteEndArray();
            }
        }

        /// <summary>
        /// Each nested property becomes a synthetic element: its tag name, an empty path, the
        /// placeholder location, and one property per [Parameter] property of a fresh instance of
        /// its type, with defaults read from that instance.
        /// </summary>
        void WriteNestedProperties(IEnumerable<NestedPropertyAttribute> componentProperties)
        {
            foreach (var componentProperty in componentProperties)
            {
                // The null-forgiving operator makes a non-null instance a precondition here,
                // because GetType is called on it below.
                var instance = reflector.GetInstance(componentProperty.AssemblyName, componentProperty.Type)!;

                writer.WriteStartObject();
                writer.WriteString("tagName", componentProperty.TagName);

                writer.WriteStartArray("path");
                writer.WriteEndArray();

                writer.WriteNumber("start", -1);
                writer.WriteNumber("line", -1);
                writer.WriteNumber("length", 0);

                writer.WriteStartArray("properties");

                foreach (var property in reflector.GetProperties(instance.GetType()).Where(property => property.IsDefined(typeof(ParameterAttribute))))
                {
                    writer.WriteStartObject();
                    writer.WriteString("name", property.Name);
                    writer.WriteString("type", property.PropertyType.FullName);
                    writer.WriteNumber("start", -1);
                    writer.WriteNumber("line", -1);
                    writer.WriteNumber("length", 0);

                    // Exceptions while describing one property are swallowed, so the remaining
                    // properties are still written and this property's object is still closed.
                    // Every call starts with an empty type-argument map.
                    try
                    {
                        WritePropertyInfo(componentProperty.AssemblyName, componentProperty.Type, property, instance, new Dictionary<string, string>());
                    }
                    catch (Exception)
                    {

                    }

                    writer.WriteEndObject();
                }

                writer.WriteEndArray();

                writer.WriteEndObject();
            }
        }

        /// <summary>
        /// The plain visitor entry point writes child content without any nested-property
        /// placeholders.
        /// </summary>
        public override void VisitComponentChildContent(ComponentChildContentIntermediateNode node)
        {
            VisitComponentChildContent(node, null);
        }

        /// <summary>
        /// Text becomes a pseudo element with tagName "text" and a single unnamed property whose
        /// value is the serialized tokens.
        /// </summary>
        public override void VisitHtml(HtmlContentIntermediateNode node)
        {
            writer.WriteStartObject();
            WriteLocation(node);
            writer.WriteString("tagName", "text");
            WritePath();
            writer.WritePropertyName("properties");
            writer.WriteStartArray();
            writer.WriteStartObject();
            writer.WriteString("value", TokenVisitor.Serialize(node.Children));
            writer.WriteEndObject();
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        /// <summary>
        /// Tokens reached directly are written as bare string values into whichever array is open
        /// at that point.
        /// </summary>
        public override void VisitToken(IntermediateToken node)
        {
            writer.WriteStringValue(node.Content);
        }

        /// <summary>
        /// Reflection attributes on the property take precedence; the metadata store is consulted
        /// only when there are none. For that lookup each concrete type value is swapped back to
        /// its parameter name, so Grid&lt;Order&gt; with TItem→Order becomes Grid&lt;TItem&gt;.
        /// </summary>
        void WriteCustomAttributes(string assemblyName, string typeName, PropertyInfo property, IDictionary<string, string> typeArguments)
        {
            var custom = reflector.GetCustomAttributes(property);

            if (custom.Any())
            {
                writer.WritePropertyName("attributes");
                writer.WriteStartArray();

                foreach (var attribute in custom)
                {
                    WriteCustomAttribute(attribute);
                }

                writer.WriteEndArray();
            }
            else
            {
                foreach (var item in typeArguments)
                {
                    typeName = typeName.Replace(item.Value, item.Key);
                }

                AssemblyMetadata.WriteAttributes(assemblyName, typeName, property.Name, writer);
            }
        }

        /// <summary>
        /// The written name drops every "Attribute" substring, so DescriptionAttribute becomes
        /// Description. Each property that Reflector.GetProperties returns is written with its
        /// ToString value, or null when the value is null.
        /// </summary>
        void WriteCustomAttribute(Attribute attribute)
        {
            var attributeType = attribute.GetType();

            writer.WriteStartObject();
            writer.WriteString("name", attributeType.Name.Replace("Attribute", ""));
            writer.WritePropertyName("properties");
            writer.WriteStartArray();

            foreach (var property in reflector.GetProperties(attributeType))
            {
                writer.WriteStartObject();
                writer.WriteString("name", property.Name);

                var value = reflector.GetPropertyValue(attribute, property);

                writer.WriteString("value", value != null ? value.ToString() : null);

                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        /// <summary>
        /// Adds metadata to a property object the caller has already opened: attributes,
        /// nested-property children (skipped when children is false), a default value, enum names
        /// and type arguments. typeArguments maps type parameter names to concrete type names;
        /// properties using the types Arg0 to Arg4 take the entry at that position.
        /// </summary>
        void WritePropertyInfo(string assemblyName, string typeName, PropertyInfo property, object? instance, IDictionary<string, string> typeArguments, bool children = true)
        {
            WriteCustomAttributes(assemblyName, typeName, property, typeArguments);

            if (children)
            {
                var componentProperties = AssemblyMetadata.GetNestedProperties(assemblyName, typeName, property.Name);

                if (componentProperties != null && componentProperties.Any())
                {
                    writer.WriteStartArray("children");
                    WriteNestedProperties(componentProperties);
                    writer.WriteEndArray();
                }
            }

            var propertyType = property.PropertyType;

            // A default is read only from a live instance, and only for non-Object type codes such
            // as primitives, string, decimal, DateTime and enums. Nullable<T>, classes and
            // collections get no default, and a null value writes nothing.
            if (instance != null && Type.GetTypeCode(propertyType) != TypeCode.Object)
            {
                var value = reflector.GetPropertyValue(instance, property);

                if (value != null)
                {
                    writer.WriteString("default", value.ToString());
                }
            }

            // Enums and nullable enums list their member names under "values".
            if (propertyType.IsEnum || (Nullable.GetUnderlyingType(propertyType)?.IsEnum ?? false))
            {
                writer.WritePropertyName("values");
                writer.WriteStartArray();

                foreach (var value in reflector.GetNames(propertyType))
                {
                    writer.WriteStringValue(value);
                }

                writer.WriteEndArray();
            }

            // For a generic property type, each type argument is written by its Name, except Arg0
            // to Arg4, which are replaced by the value at that index of typeArguments. Example:
            // IEnumerable<Arg0> with {TItem: Order} writes ["Order"]. An index past the end yields
            // a default pair and writes null.
            if (property.PropertyType.IsGenericType)
            {
                var typeParameters = reflector.GetGenericArguments(propertyType);

                writer.WritePropertyName("typeArguments");
                writer.WriteStartArray();

                foreach (var typeParameter in typeParameters)
                {
                    // Name is the short name without namespace, so System.String is written as
                    // String.
                    var type = typeParameter.Name;

                    switch (typeParameter.FullName)
                    {
                        case "Radzen.Server.Arg0":

                            type = typeArguments.ElementAtOrDefault(0).Value;

                            break;
                        case "Radzen.Server.Arg1":

                            type = typeArguments.ElementAtOrDefault(1).Value;

                            break;
                        case "Radzen.Server.Arg2":

                            type = typeArguments.ElementAtOrDefault(2).Value;

                            break;
                        case "Radzen.Server.Arg3":

                            type = typeArguments.ElementAtOrDefault(3).Value;

                            break;
                        case "Radzen.Server.Arg4":

                            type = typeArguments.ElementAtOrDefault(4).Value;

                            break;
                    }

                    writer.WriteStringValue(type);
                }

                writer.WriteEndArray();
            }
            else
            {
                // A property typed directly as one of Arg0 to Arg4 gets "type" set to the
                // parameter name and a one-element typeArguments array holding the concrete type,
                // both written by WriteTypeArgument.
                if (property.PropertyType == typeof(Arg0))
                {
                    var typeArgument = typeArguments.ElementAtOrDefault(0);

                    WriteTypeArgument(typeArgument);
                }
                else if (property.PropertyType == typeof(Arg1))
                {
                    var typeArgument = typeArguments.ElementAtOrDefault(1);

                    WriteTypeArgument(typeArgument);
                }
                else if (property.PropertyType == typeof(Arg2))
                {
                    var typeArgument = typeArguments.ElementAtOrDefault(2);

                    WriteTypeArgument(typeArgument);
                }
                else if (property.PropertyType == typeof(Arg3))
                {
                    var typeArgument = typeArguments.ElementAtOrDefault(3);

                    WriteTypeArgument(typeArgument);
                }
                else if (property.PropertyType == typeof(Arg4))
                {
                    var typeArgument = typeArguments.ElementAtOrDefault(4);

                    WriteTypeArgument(typeArgument);
                }
                else if (property.Name == "Value")
                {
                    // For a property named Value, the type comes from the generic argument of its
                    // ValueChanged property when that argument is one of Arg0 to Arg4; any other
                    // argument adds nothing. instance must be non-null to reach this lookup.
                    var changeCallback = reflector.GetProperty(instance!, property.Name + "Changed");

                    if (changeCallback != null)
                    {
                        var valueTypeArgument = reflector.GetGenericArguments(changeCallback.PropertyType).FirstOrDefault();

                        if (valueTypeArgument == typeof(Arg0))
                        {
                            var typeArgument = typeArguments.ElementAtOrDefault(0);

                            WriteTypeArgument(typeArgument);
                        }
                        else if (valueTypeArgument == typeof(Arg1))
                        {
                            var typeArgument = typeArguments.ElementAtOrDefault(1);

                            WriteTypeArgument(typeArgument);
                        }
                        else if (valueTypeArgument == typeof(Arg2))
                        {
                            var typeArgument = typeArguments.ElementAtOrDefault(2);

                            WriteTypeArgument(typeArgument);
                        }
                        else if (valueTypeArgument == typeof(Arg3))
                        {
                            var typeArgument = typeArguments.ElementAtOrDefault(3);

                            WriteTypeArgument(typeArgument);
                        }
                        else if (valueTypeArgument == typeof(Arg4))
                        {
                            var typeArgument = typeArguments.ElementAtOrDefault(4);

                            WriteTypeArgument(typeArgument);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Example: the pair (TItem, Order) writes "type":"TItem" and "typeArguments":["Order"]. A
        /// default pair writes null in both places.
        /// </summary>
        void WriteTypeArgument(KeyValuePair<string, string> typeArgument)
        {
            writer.WriteString("type", typeArgument.Key);
            writer.WritePropertyName("typeArguments");
            writer.WriteStartArray();
            writer.WriteStringValue(typeArgument.Value);
            writer.WriteEndArray();
        }

        /// <summary>
        /// Template containers are recognised by type-name prefix, so generic variants of the type
        /// also match.
        /// </summary>
        static bool IsTemplateContainer(ComponentIntermediateNode node)
        {
            return node.TypeName.StartsWith("Radzen.Server.Components.RadzenTemplateContainer");
        }

        /// <summary>
        /// OrderBy is a stable sort, so with this comparer child-content nodes move to the end
        /// while all other nodes keep their original order, and so do the child contents among
        /// themselves.
        /// </summary>
        public static IList<IntermediateNode> Sort(IEnumerable<IntermediateNode> nodes)
        {
            var comparer = new IntermediateNodeComparer();

            return nodes.OrderBy(child => child, comparer).ToList();
        }

        public class IntermediateNodeComparer : IComparer<IntermediateNode>
        {
            /// <summary>
            /// Child content sorts after anything else, and any two nodes in the same group compare
            /// equal. A null counts as not being child content.
            /// </summary>
            public int Compare(IntermediateNode? x, IntermediateNode? y)
            {
                if (x is ComponentChildContentIntermediateNode)
                {
                    if (y is ComponentChildContentIntermediateNode)
                    {
                        return 0;
                    }

                    return 1;
                }

                if (y is ComponentChildContentIntermediateNode)
                {
                    return -1;
                }

                return 0;
            }
        }

        /// <summary>
        /// True only when the descriptor's metadata maps GenericTypedKey to exactly "True",
        /// compared ordinally and case-sensitively. Missing metadata or a missing key gives false.
        /// </summary>
        public static bool IsGenericTypedComponent(TagHelperDescriptor tagHelper)
        {
            string? value = null;

            return (tagHelper.Metadata?.TryGetValue(ComponentMetadata.Component.GenericTypedKey, out value) ?? false) && string.Equals(bool.TrueString, value);
        }

        public static bool IsTypeParameterProperty(BoundAttributeDescriptor attribute)
        {
            // A missing key leaves value null, which never equals "True".
            attribute.Metadata.TryGetValue(ComponentMetadata.Component.TypeParameterKey, out string value);

            return string.Equals(value, bool.TrueString);
        }

        /// <summary>
        /// Lazily yields, in declaration order, the bound attributes that are marked as type
        /// parameters.
        /// </summary>
        public static IEnumerable<BoundAttributeDescriptor> GetTypeParameters(TagHelperDescriptor tagHelper)
        {
            for (var i = 0; i < tagHelper.BoundAttributes.Count; i++)
            {
                var attribute = tagHelper.BoundAttributes[i];
                if (IsTypeParameterProperty(attribute))
                {
                    yield return attribute;
                }
            }
        }

        /// <summary>
        /// Joins only the C# tokens found under the attribute and drops HTML tokens; this is the
        /// text handed to infer.
        /// </summary>
        static string GetContent(ComponentAttributeIntermediateNode node)
        {
            return string.Join(string.Empty, node.FindDescendantNodes<IntermediateToken>().Where(t => t.IsCSharp).Select(t => t.Content));
        }

        /// <summary>
        /// Writes a component object: location, tag name, type, path and type arguments. A
        /// properties array then covers every attribute, directive, child content and type-argument
        /// child, followed by placeholders for declared parameters the markup omits. The node stays
        /// on the components stack until the object is closed, so nested child content can find it.
        /// </summary>
        public override void VisitComponent(ComponentIntermediateNode node)
        {
            components.Push(node);
            writer.WriteStartObject();
            WriteLocation(node);
            writer.WriteString("tagName", node.TagName);
            writer.WriteString("type", node.TypeName);

            var isTemplateContainer = IsTemplateContainer(node);

            // For a template container, the line of its Template content is recorded so WriteStart
            // shifts starts on that line by the column offset. When such content exists it must
            // have a source span.
            if (isTemplateContainer)
            {
                var template = node.FindDescendantNodes<ComponentChildContentIntermediateNode>().FirstOrDefault(n => n.AttributeName == "Template");

                if (template != null)
                {
                    this.templateLine = template.Source!.Value.LineIndex;
                }
            }

            // A template container leaves its own top path entry out of the path it writes.
            WritePath(isTemplateContainer);
            var typeArguments = new Dictionary<string, string>();
            // ValueExpression and Context are marked as seen in advance, so they are never
            // written, either from the markup or as unset placeholders. Explicit type-argument
            // names are added to this set below.
            var attributeNames = new HashSet<string>() { "ValueExpression", "Context" };

            if (IsGenericTypedComponent(node.Component))
            {
                // Explicit type arguments are written as they appear and recorded by name for
                // later name substitution.
                if (node.TypeArguments.Any())
                {
                    writer.WritePropertyName("typeArguments");
                    writer.WriteStartArray();

                    foreach (var typeArgument in node.TypeArguments)
                    {
                        attributeNames.Add(typeArgument.TypeParameterName);
                        typeArguments.Add(typeArgument.TypeParameterName, TokenVisitor.Serialize(typeArgument.Children));
                        VisitComponentTypeArgument(typeArgument);
                    }

                    writer.WriteEndArray();
                }
                else
                {
                    // Without explicit arguments, every attribute whose type name contains a type
                    // parameter's name as a substring has its C# text passed to infer. An array
                    // result gives its element type, a generic named type its first type argument,
                    // and any other named type itself; later matches overwrite earlier ones.
                    // Example: List<Order> inferred for TItem gives Order.
                    var typeParameters = GetTypeParameters(node.Component).Select(p => p.Name);

                    foreach (var attribute in node.Attributes)
                    {
                        foreach (var typeParameter in typeParameters)
                        {
                            if (attribute.TypeName?.Contains(typeParameter) == true)
                            {
                                var content = GetContent(attribute);

                                if (infer != null)
                                {
                                    switch (infer(content))
                                    {
                                        case IArrayTypeSymbol array:
                                            typeArguments[typeParameter] = array.ElementType.ToString();
                                            break;
                                        case INamedTypeSymbol type:
                                            if (type.IsGenericType)
                                            {
                                                typeArguments[typeParameter] = type.TypeArguments[0].ToString();
                                            }
                                            else
                                            {
                                                typeArguments[typeParameter] = type.ToString();
                                            }
                                            break;
                                    }
                                }
                            }
                        }
                    }

                    // Inferred arguments have no position in the markup, so each one gets the
                    // placeholder location -1/-1/0.
                    if (typeArguments.Any())
                    {
                        writer.WritePropertyName("typeArguments");
                        writer.WriteStartArray();

                        foreach (var typeArgument in typeArguments)
                        {
                            writer.WriteStartObject();
                            writer.WriteString("name", typeArgument.Key);
                            writer.WriteNumber("start", -1);
                            writer.WriteNumber("line", -1);
                            writer.WriteNumber("length", 0);
                            writer.WriteString("value", typeArgument.Value);
                            writer.WriteEndObject();
                        }

                        writer.WriteEndArray();
                    }
                }

            }

            // Properties are written only when the component has attributes, declared parameters
            // or child content.
            if (node.Attributes.Any() || node.Component.BoundAttributes.Any() || node.ChildContents.Any())
            {
                // Builds the concrete type name used for reflection: global:: is removed and each
                // type parameter name is replaced as a whole word. Example: global::NS.Grid<TItem>
                // with TItem→Order becomes NS.Grid<Order>, while a name such as TItemList is left
                // unchanged.
                var typeName = node.TypeName.Replace("global::", string.Empty);

                foreach (var typeArgument in typeArguments)
                {
                    typeName = Regex.Replace(typeName, @"\b" + typeArgument.Key + @"\b", typeArgument.Value);
                }

                var instance = reflector.GetInstance(node.Component.AssemblyName, typeName);
                // When no instance can be created, the type is still looked up so that directive
                // and child-content properties can be resolved.
                var type = instance?.GetType() ?? Reflector.GetType(node.Component.AssemblyName, typeName, true);

                writer.WriteStartArray("properties");

                var nodes = Sort(node.Children);

                foreach (var child in nodes)
                {
                    if (child is ComponentAttributeIntermediateNode parameterNode)
                    {
                        // The name that is checked and recorded is the original attribute name
                        // with @bind- removed, so @bind-Value becomes Value; a later attribute
                        // with the same name is skipped.
                        var attributeName = child.Annotations[ComponentMetadata.Common.OriginalAttributeName] as string ?? parameterNode.AttributeName;

                        attributeName = attributeName.Replace("@bind-", "");

                        if (!attributeNames.Contains(attributeName))
                        {
                            attributeNames.Add(attributeName);

                            // Bindability is checked against the parameter's PropertyName, while
                            // de-duplication uses the markup name.
                            if (IsBindable(node, parameterNode.PropertyName))
                            {
                                bindable = true;
                            }

                            writer.WriteStartObject();

                            // The attribute visitor fills the object opened above with location,
                            // name, type and bindable. WritePropertyInfo then appends reflection
                            // data to the same object when the instance has the property.
                            parameterNode.Accept(this);

                            var property = reflector.GetProperty(instance!, attributeName);

                            if (property != null)
                            {
                                WritePropertyInfo(node.Component.AssemblyName, typeName, property, instance, typeArguments);
                            }

                            writer.WriteEndObject();

                            bindable = false;
                        }
                    }

                    if (child is TagHelperDirectiveAttributeIntermediateNode directiveNode)
                    {
                        var attributeName = directiveNode.OriginalAttributeName.Replace("@bind-", "");

                        if (!attributeNames.Contains(attributeName))
                        {
                            attributeNames.Add(attributeName);

                            if (IsBindable(node, attributeName))
                            {
                                bindable = true;
                            }

                            var property = reflector.GetProperty(instance!, type!, attributeName);

                            // The directive visitor also receives the property's full type name,
                            // or null, and writes through the shared writer.
                            directiveNode.Accept(new TagHelperDirectiveAttributeIntermediateNodeVisitor(writer, source, bindable, property?.PropertyType.FullName, true, line: line));

                            bindable = false;
                        }
                    }

                    if (child is TagHelperDirectiveAttributeParameterIntermediateNode directiveParameterNode)
                    {
                        var attributeName = directiveParameterNode.OriginalAttributeName;

                        if (!attributeNames.Contains(attributeName))
                        {
                            attributeNames.Add(attributeName);

                            if (node.Source != null)
                            {
                                // As for markup elements, the component's own source span is
                                // required; without one the name is marked as seen but nothing is
                                // written.
                                directiveParameterNode.Accept(new TagHelperDirectiveAttributeParameterIntermediateNodeVisitor(writer, source, node.Source.Value, true, line: line));
                            }

                            bindable = false;
                        }
                    }

                    // Child content is marked as seen so it is not repeated as an unset
                    // placeholder. For ordinary components, its index in the sorted children is
                    // pushed for its inner paths and nested-property metadata is supplied. For
                    // template containers the content goes through Accept without either.
                    if (child is ComponentChildContentIntermediateNode childContentNode)
                    {
                        attributeNames.Add(childContentNode.AttributeName);

                        writer.WriteStartObject();

                        if (!isTemplateContainer)
                        {
                            var componentProperties = AssemblyMetadata.GetNestedProperties(node.Component.AssemblyName, node.TypeName, childContentNode.AttributeName);

                            path.Push(nodes.IndexOf(childContentNode));
                            VisitComponentChildContent(childContentNode, componentProperties);
                            path.Pop();
                        }
                        else
                        {
                            childContentNode.Accept(this);
                        }

                        var property = reflector.GetProperty(instance!, type!, childContentNode.AttributeName);

                        if (property != null)
                        {
                            // children is false here because nested properties were already
                            // written inside the child-content object.
                            WritePropertyInfo(node.Component.AssemblyName, node.TypeName, property, instance, typeArguments, false);
                        }

                        writer.WriteEndObject();
                    }

                    if (child is ComponentTypeArgumentIntermediateNode typeArgumentNode)
                    {
                        typeArgumentNode.Accept(this);
                    }
                }

                // Every declared parameter not yet written becomes an unset placeholder, marked
                // bindable when a matching Changed parameter exists. Example: a component
                // declaring Value and ValueChanged but used without Value gets Value with bindable
                // true and ValueChanged as a plain placeholder.
                for (int i = 0; i < node.Component.BoundAttributes.Count; i++)
                {
                    var boundAttribute = node.Component.BoundAttributes[i];

                    if (!attributeNames.Contains(boundAttribute.Name))
                    {
                        writer.WriteStartObject();
                        writer.WriteString("name", boundAttribute.Name);
                        writer.WriteString("type", boundAttribute.TypeName);
                        writer.WriteNumber("start", -1);
                        writer.WriteNumber("line", -1);
                        writer.WriteNumber("length", 0);

                        if (IsBindable(node, boundAttribute.Name))
                        {
                            writer.WriteBoolean("bindable", true);
                        }

                        var property = reflector.GetProperty(instance!, type!, boundAttribute.Name);

                        if (property != null)
                        {
                            // The parameter's index among the bound attributes is on the path
                            // stack while its property metadata is written.
                            this.path.Push(i);
                            WritePropertyInfo(node.Component.AssemblyName, node.TypeName, property, instance, typeArguments);
                            this.path.Pop();
                        }

                        writer.WriteEndObject();
                    }
                }

                writer.WriteEndArray();
            }

            writer.WriteEndObject();
            // The component is popped only after its object is closed, so child content visited
            // anywhere inside it finds this node.
            components.Pop();
        }

        /// <summary>
        /// Resolves the runtime type from the already loaded assemblies. The first &lt;...&gt;
        /// group becomes a backtick arity counted from its commas, so Grid&lt;TItem&gt; becomes
        /// Grid`1 and Map&lt;TKey, TValue&gt; becomes Map`2. An open generic is then closed with
        /// object for each parameter. The result is null when the assembly or type is not found.
        /// </summary>
        public static Type? GetType(ComponentIntermediateNode node)
        {
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == node.Component.AssemblyName);
            var typeName = node.TypeName;
            var match = Regex.Match(typeName, "<[^>]*>");

            if (match.Success)
            {
                typeName = typeName.Replace(match.Value, $"`{match.Value.Split(",").Length}");
            }

            var type = assembly?.GetType(typeName);

            if (type != null)
            {
                var typeArguments = type.GetGenericArguments();

                if (typeArguments.Any())
                {
                    type = type.MakeGenericType(typeArguments.Select(_ => typeof(object)).ToArray());
                }
            }

            return type;
        }

        /// <summary>
        /// A parameter is bindable when the component also declares a parameter with the same name
        /// plus a Changed suffix, such as Value and ValueChanged.
        /// </summary>
        static bool IsBindable(ComponentIntermediateNode node, string propertyName)
        {
            return node.Component.BoundAttributes.Any(a => a.Name == $"{propertyName}Changed");
        }

        /// <summary>
        /// The span is widened by one character on the left so that it covers the leading "@".
        /// </summary>
        protected void WriteLocation(CSharpExpressionIntermediateNode node)
        {
            if (node.Source != null)
            {
                WriteStart(node.Source.Value.LineIndex, node.Source.Value.CharacterIndex - 1);
                writer.WriteNumber("line", node.Source.Value.LineIndex + line);
                writer.WriteNumber("length", node.Source.Value.Length + 1);
            }
        }

        /// <summary>
        /// Expressions become pseudo elements tagged "expression", whose value is the expression
        /// text prefixed with @ to match the widened span.
        /// </summary>
        public override void VisitCSharpExpression(CSharpExpressionIntermediateNode node)
        {
            writer.WriteStartObject();
            WriteLocation(node);
            WritePath();
            writer.WriteString("tagName", "expression");
            writer.WritePropertyName("properties");
            writer.WriteStartArray();
            writer.WriteStartObject();
            writer.WriteString("value", "@" + TokenVisitor.Serialize(node.Children));
            writer.WriteEndObject();
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        /// <summary>
        /// The span covers the name, the equals sign, the quotes and the value; the character
        /// before the first value token is the opening quote or is neither kind of quote. Example:
        /// class="btn" with its value at character 12 gives sep ", name class=" (7 characters),
        /// start 5 and length 7+3+1 = 11.
        /// </summary>
        void WriteLocation(HtmlAttributeIntermediateNode node)
        {
            var token = node.Children.FirstOrDefault()?.Source;
            var attributeName = node.Annotations[ComponentMetadata.Common.OriginalAttributeName] as string ?? node.AttributeName;

            if (token != null)
            {
                string sep = source.Substring(token.Value.AbsoluteIndex - 1, 1);

                if (sep != "\"" && sep != "'")
                {
                    sep = "";
                }

                var name = attributeName + "=" + sep;
                string content = TokenVisitor.Serialize(node.Children);

                WriteStart(token.Value.LineIndex, token.Value.CharacterIndex - name.Length);

                writer.WriteNumber("line", token.Value.LineIndex + line);
                writer.WriteNumber("length", name.Length + content.Length + sep.Length);

                // "sep" is written only for single-quoted or unquoted values, so an absent sep
                // means a double quote.
                if (sep != "\"")
                {
                    writer.WriteString("sep", sep);
                }
            }
            else if (node.Source != null)
            {
                // Without value tokens, the part of Prefix that comes before the attribute name is
                // cut from the start of the node's source span and subtracted from its length.
                string prefix = node.Prefix.Substring(0, node.Prefix.IndexOf(attributeName));

                WriteStart(node.Source.Value.LineIndex, node.Source.Value.CharacterIndex + prefix.Length);
                writer.WriteNumber("line", node.Source.Value.LineIndex + line);
                writer.WriteNumber("length", node.Source.Value.Length - prefix.Length);
            }
        }

        /// <summary>
        /// Writes one complete attribute object: location, original name, serialized value, and
        /// bindable when the caller has set the flag.
        /// </summary>
        public override void VisitHtmlAttribute(HtmlAttributeIntermediateNode node)
        {
            writer.WriteStartObject();
            WriteLocation(node);
            var attributeName = node.Annotations[ComponentMetadata.Common.OriginalAttributeName] as string ?? node.AttributeName;

            writer.WriteString("name", attributeName);
            writer.WriteString("value", TokenVisitor.Serialize(node.Children));

            if (bindable)
            {
                writer.WriteBoolean("bindable", true);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Follows the same span rule as HTML attributes, but uses the node's own source or its
        /// first text or expression child, prefers PropertyName, and also writes the raw value
        /// text. The length adds name plus sep, which covers both quotes: Text="abc" gives 6 + 1 +
        /// 3 = 10.
        /// </summary>
        void WriteLocation(ComponentAttributeIntermediateNode node)
        {
            var source = node.Source ?? node.Children.FirstOrDefault(b => b is HtmlContentIntermediateNode || b is CSharpExpressionIntermediateNode)?.Source;

            if (source != null)
            {
                string sep = this.source.Substring(source.Value.AbsoluteIndex - 1, 1);
                var startName = node.PropertyName ?? node.AttributeName;

                if (sep != "\"" && sep != "'")
                {
                    sep = "";
                }

                var name = startName + "=" + sep;

                WriteStart(source.Value.LineIndex, source.Value.CharacterIndex - name.Length);

                writer.WriteNumber("line", source.Value.LineIndex + line);

                if (sep != "\"")
                {
                    writer.WriteString("sep", sep);
                }

                writer.WriteNumber("length", source.Value.Length + (name + sep).Length);

                var value = this.source.Substring(source.Value.AbsoluteIndex, source.Value.Length);

                writer.WriteString("value", value);
            }
        }

        /// <summary>
        /// Uses the same span layout for a type argument written as a quoted or unquoted value, but
        /// writes no value field.
        /// </summary>
        void WriteLocation(ComponentTypeArgumentIntermediateNode node)
        {
            var source = node.Source;

            if (source != null)
            {
                string sep = this.source.Substring(source.Value.AbsoluteIndex - 1, 1);
                var typeName = node.TypeParameterName;

                if (sep != "\"" && sep != "'")
                {
                    sep = "";
                }

                var name = typeName + "=" + sep;

                WriteStart(source.Value.LineIndex, source.Value.CharacterIndex - name.Length);

                writer.WriteNumber("line", source.Value.LineIndex + line);

                if (sep != "\"")
                {
                    writer.WriteString("sep", sep);
                }

                writer.WriteNumber("length", source.Value.Length + (name + sep).Length);
            }
        }

        /// <summary>
        /// Writes fields only, into an object the caller opened, so that WritePropertyInfo can
        /// append to the same object. "custom" is true when the attribute matches no component
        /// parameter, that is when PropertyName is null.
        /// </summary>
        public override void VisitComponentAttribute(ComponentAttributeIntermediateNode node)
        {
            WriteLocation(node);
            var attributeName = node.Annotations[ComponentMetadata.Common.OriginalAttributeName] as string ?? node.AttributeName;

            writer.WriteString("name", attributeName);

            if (node.PropertyName == null)
            {
                writer.WriteBoolean("custom", true);
            }

            writer.WriteString("type", node.TypeName);

            if (bindable)
            {
                writer.WriteBoolean("bindable", true);
            }
        }

        /// <summary>
        /// The document is the outermost object; all other output nests inside its children array.
        /// </summary>
        public override void VisitDocument(DocumentIntermediateNode node)
        {
            writer.WriteStartObject();
            WriteChildren(node);
            writer.WriteEndObject();
        }

        public override void VisitNamespaceDeclaration(NamespaceDeclarationIntermediateNode node)
        {
            WriteChildren(node, false);
        }

        public override void VisitClassDeclaration(ClassDeclarationIntermediateNode node)
        {
            WriteChildren(node, false);
        }

        /// <summary>
        /// Node types without an override pass straight through to their children and add no
        /// structure of their own.
        /// </summary>
        public override void VisitDefault(IntermediateNode node)
        {
            WriteChildren(node, false);
        }

        public void Flush()
        {
            writer.Flush();
        }

        /// <summary>
        /// The path is read before the location, so a template container's Path attribute replaces
        /// the caller's stack contents; both steps apply only to template containers. The writer is
        /// flushed before the stream is read, so no buffered bytes are lost.
        /// </summary>
        public static string Serialize(Func<string, ITypeSymbol> infer, IntermediateNode node, string source, Stack<int> path, ISet<string> visited)
        {
            TryGetPath(node, path);

            var ( line, column) = TryGetLocation(node);

            using (var stream = new MemoryStream())
            {
                var visitor = new Visitor(infer, stream, source, path, line, column, visited);

                node.Accept(visitor);

                visitor.Flush();

                return System.Text.Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Reads the Line and Column attributes of a template container. An absent or non-numeric
        /// value leaves 0, and any other node gives (0, 0).
        /// </summary>
        public static (int, int) TryGetLocation(IntermediateNode node)
        {
            int line = 0;
            int column = 0;

            if (node is ComponentIntermediateNode componentNode && IsTemplateContainer(componentNode))
            {
                var lineAttribute = componentNode.Children.OfType<ComponentAttributeIntermediateNode>().FirstOrDefault(a => a.PropertyName == "Line");

                if (lineAttribute != null)
                {
                    int.TryParse(TokenVisitor.Serialize(lineAttribute.Children), out line);
                }

                var columnAttribute = componentNode.Children.OfType<ComponentAttributeIntermediateNode>().FirstOrDefault(a => a.PropertyName == "Column");

                if (columnAttribute != null)
                {
                    int.TryParse(TokenVisitor.Serialize(columnAttribute.Children), out column);
                }
            }

            return (line, column);
        }

        /// <summary>
        /// Replaces the stack contents with the comma-separated Path attribute, pushing in order so
        /// the last part ends on top and WritePath's reversal restores the written order; "0,3,1"
        /// pushes 0, then 3, then 1. Each part goes through Convert.ToInt32. For any other node it
        /// returns false and leaves the stack untouched.
        /// </summary>
        public static bool TryGetPath(IntermediateNode node, Stack<int> path)
        {
            if (node is ComponentIntermediateNode componentNode && IsTemplateContainer(componentNode))
            {
                var pathAttribute = componentNode.Children.OfType<ComponentAttributeIntermediateNode>().FirstOrDefault(a => a.PropertyName == "Path");

                if (pathAttribute != null)
                {
                    var parts = TokenVisitor.Serialize(pathAttribute.Children).Split(",").Select(str => Convert.ToInt32(str));

                    path.Clear();

                    foreach (int part in parts)
                    {
                        path.Push(part);
                    }

                    return true;
                }
            }

            return false;
        }
    }
}
