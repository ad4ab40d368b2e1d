namespace Radzen.Design
{
    /// <summary>
    /// Renderer for CheckBoxList component.
    /// </summary>
    public class CheckBoxListRenderer : UnboundListRenderer
    {
        /// <summary>
        /// Creates a new instance of the <see cref="CheckBoxListRenderer" /> class.
        /// </summary>
        public CheckBoxListRenderer() : base("Radzen.Blazor.RadzenCheckBoxListItem<TValue>", "TValue")
        {
        }
    }
}
