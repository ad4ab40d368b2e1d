/*
 * Fills radio button lists with RadzenRadioButtonListItem<TValue> placeholders, passing the list's
 * type argument as TValue.
 */
namespace Radzen.Design
{
    public class RadioButtonListRenderer : UnboundListRenderer
    {
        public RadioButtonListRenderer() : base("Radzen.Blazor.RadzenRadioButtonListItem<TValue>", "TValue")
        {
        }
    }
}
