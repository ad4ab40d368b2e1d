/*
 * Holds a value string together with an offset and length.
 */
namespace Radzen.Server
{
    public class MemberAttribute
    {
        public int Offset { get; set; }

        public int Length { get; set; }

        public string Value { get; set; }
    }
}
