/*
 * Bound list renderer that puts sample data into "Source" instead of "Data".
 */
namespace Radzen.Design
{
    public class PickListRenderer : BoundListRenderer
    {
        public PickListRenderer() : base("Source")
        {
        }
    }
}
