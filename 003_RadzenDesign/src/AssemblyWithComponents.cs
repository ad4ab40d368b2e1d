/*
 * Holds namespace entries for one assembly; HideNamespace is AddNamespace with a configuration
 * that only calls Hide on that namespace.
 */
namespace Radzen.Design
{
    public class AssemblyWithComponents : Container<Namespace, AssemblyWithComponents>
    {
        public AssemblyWithComponents AddNamespace(string name, System.Action<Namespace> configure) => Add(name, configure);

        public AssemblyWithComponents HideNamespace(string name) => Add(name, (@namespace) => @namespace.Hide());
    }
}
