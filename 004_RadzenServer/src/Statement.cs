/*
 * Base for the statement models; each subclass fixes Kind, which StatementConverter reads to pick
 * the type.
 */
namespace Radzen.Server
{
    public abstract class Statement
    {
        public abstract StatementKind Kind { get; }

        public int Offset { get; set; }
        public int Length { get; set; }
    }
}
