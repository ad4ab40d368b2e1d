/*
 * Contract for types that add their own entries to a ComponentRegistry.
 */
namespace Radzen.Design;

public interface ICustomComponentRegistry
{
    void Register(ComponentRegistry registry);
}
