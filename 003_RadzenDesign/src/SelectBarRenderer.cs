/*
 * Passes the RadzenSelectBarItem type name to the unbound list renderer base.
 */
namespace Radzen.Design;

public class SelectBarRenderer : UnboundListRenderer
{
    public SelectBarRenderer() : base("Radzen.Blazor.RadzenSelectBarItem")
    {
    }
}
