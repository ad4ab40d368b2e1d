/*
 * Shape shared by OData methods: a name, a path and a parameter list.
 */
namespace Radzen.Design;

public interface IODataMethod
{
    string Name { get; set; }
    string Path { get; set; }
    IEnumerable<ODataParameter> Parameters { get; set; }
}
