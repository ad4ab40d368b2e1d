/*
 * Registers component definitions by name through the inherited Add. HideComponent adds an entry
 * whose configuration calls Hide on that component.
 */
using System;

namespace Radzen.Design
{
    public class Namespace : CanHide<ComponentDefinition, Namespace>
    {
        public Namespace AddComponent(string name, Action<ComponentDefinition> configure)
        {
            return Add(name, configure);
        }

        public Namespace HideComponent(string name)
        {
            return Add(name, component => component.Hide());
        }
    }
}
