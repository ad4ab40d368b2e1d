/*
 * Uses BoundListRenderer unchanged, so sample data goes into "Data".
 */
namespace Radzen.Design
{
    public class ListBoxRenderer : BoundListRenderer
    {
    }
}
