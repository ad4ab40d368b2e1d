using System;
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

        // Filled by the design canvas issue (4).
        public static IntermediateNode WrapInErrorBoundary(ComponentIntermediateNode component) => throw new NotImplementedException();

        protected ComponentAttributeIntermediateNode FindProperty(ComponentIntermediateNode component, Func<ComponentAttributeIntermediateNode, bool> predicate) => throw new NotImplementedException();

        protected string GetContent(IntermediateNode node) => throw new NotImplementedException();

        protected void SetProperty(ComponentIntermediateNode component, ComponentAttributeIntermediateNode property) => throw new NotImplementedException();

        protected ComponentAttributeIntermediateNode CreateProperty(ComponentIntermediateNode component, string name, string value, string typeName) => throw new NotImplementedException();

        protected ComponentAttributeIntermediateNode CreateBoundProperty(ComponentIntermediateNode component, string name, string expression, string typeName) => throw new NotImplementedException();

        protected ComponentChildContentIntermediateNode CreateChildContent(string name, string typeName) => throw new NotImplementedException();

        protected ComponentIntermediateNode CreateComponent(string assemblyName, string typeName) => throw new NotImplementedException();

        protected void SetTypeArgument(ComponentIntermediateNode component, string name, string value = null) => throw new NotImplementedException();

        protected Type GetType(ComponentIntermediateNode component) => throw new NotImplementedException();
    }
}
