/*
 * Declares design-time settings for framework component assemblies: which namespaces to hide,
 * which renderer to use and what starter markup to insert. Each AddAssembly call configures one
 * assembly by name, and namespaces and components inside it are configured through nested
 * callbacks. ComponentRegistry finds this class by reflection because it is a public class
 * implementing ICustomComponentRegistry. It creates the class with its parameterless constructor
 * and calls Register while building Default.
 */
namespace Radzen.Design
{
    public class BuiltinRegistry : ICustomComponentRegistry
    {
        public void Register(ComponentRegistry registry)
        {
            // The same namespace name is hidden again under other assemblies because lookups go by
            // assembly first, so each assembly needs its own entry.
            registry.AddAssembly("Microsoft.AspNetCore.Components.Authorization", (assembly) =>
            {
                assembly.HideNamespace("Microsoft.AspNetCore.Components.Authorization");
                assembly.HideNamespace("Microsoft.AspNetCore.Components");
            });

            registry.AddAssembly("Microsoft.AspNetCore.Components", (assembly) =>
            {
                assembly.HideNamespace("Microsoft.AspNetCore.Components");

                assembly.HideNamespace("Microsoft.AspNetCore.Components.Routing");
            });

            // Only RemoteAuthenticatorView gets an entry here, and it only swaps in
            // RemoveFromPageRenderer; no source template is given.
            registry.AddAssembly("Microsoft.AspNetCore.Components.WebAssembly.Authentication", (assembly) =>
            {
                assembly.AddNamespace("Microsoft.AspNetCore.Components.WebAssembly.Authentication", (ns) =>
                {
                    ns.AddComponent("RemoteAuthenticatorView", (component) =>
                    {
                        component.WithRenderer<RemoveFromPageRenderer>();
                    });
                });
            });

            registry.AddAssembly("Microsoft.AspNetCore.Components.Web", (assembly) =>
            {
                assembly.HideNamespace("Microsoft.AspNetCore.Components");

                // Routing is hidden in the Components assembly but added here, where NavLink gets
                // a starter source with literal placeholder text.
                assembly.AddNamespace("Microsoft.AspNetCore.Components.Routing", (ns) =>
                {
                    ns.AddComponent("NavLink", (component) =>
                    {
                        component.WithSource("<NavLink>Text</NavLink>");
                    });
                });

                assembly.AddNamespace("Microsoft.AspNetCore.Components.Forms", (ns) =>
                {
                    ns.AddComponent("InputText", (component) =>
                    {
                        component.WithSource("<InputText @bind-Value=\"{Value}\" />");
                    });
                    ns.AddComponent("ValidationMessage<TValue>", (component) =>
                    {
                        // ValidationMessage combines a custom renderer with a source whose For
                        // attribute wraps the {For} token in a lambda, unlike the input
                        // components, which bind {Value}.
                        component.WithRenderer<ValidationMessageRenderer>().WithSource("<ValidationMessage For=\"@(() => {For})\" />");
                    });
                    ns.AddComponent("InputNumber<TValue>", (component) =>
                    {
                        component.WithSource("<InputNumber @bind-Value=\"{Value}\" />");
                    });
                    ns.AddComponent("InputTextArea", (component) =>
                    {
                        component.WithSource("<InputTextArea @bind-Value=\"{Value}\" />");
                    });
                    ns.AddComponent("InputDate<TValue>", (component) =>
                    {
                        component.WithSource("<InputDate @bind-Value=\"{Value}\" />");
                    });
                    ns.AddComponent("InputCheckbox", (component) =>
                    {
                        component.WithSource("<InputCheckbox @bind-Value=\"{Value}\" />");
                    });
                    ns.AddComponent("InputSelect<TValue>", (component) =>
                    {
                        component.WithSource("<InputSelect @bind-Value=\"{Value}\">\n</InputSelect>");
                    });
                    ns.AddComponent("InputRadioGroup<TValue>", (component) =>
                    {
                        // The radio group template already contains one InputRadio, and
                        // ChildContent is declared as a collection of InputRadio<TValue> items,
                        // with null as the second argument.
                        component.WithSource("<InputRadioGroup Name=\"Radio\" @bind-Value=\"{Value}\">\n    <InputRadio Name=\"Radio\" Value=\"{Value}\" />\n</InputRadioGroup>").
                        WithProperty("ChildContent", (property) => {
                            property.CollectionOf("Microsoft.AspNetCore.Components.Forms.InputRadio<TValue>", null);
                        });
                    });
                    // InputRadio itself is hidden while still being named as the item type of the
                    // group's ChildContent collection above.
                    ns.HideComponent("InputRadio<TValue>");
                    ns.AddComponent("EditForm", (component) =>
                    {
                        // EditForm starts with a plain object model, data-annotations validation,
                        // a validation summary, a paragraph for added components and a submit
                        // button.
                        component.WithSource("<EditForm Model=\"@(new object())\">\n    <DataAnnotationsValidator />\n    <ValidationSummary />\n    <p>\n        <label>Add components</label>\n    </p>\n    <p>\n        <button type=\"submit\">Submit</button>\n    </p>\n</EditForm>");
                    });
                });
            });
        }
    }
}
