/*
 * A plain pair of name and version strings; TransformationAction carries a sequence of them.
 */
namespace Radzen.Server
{
    public class Package
    {
        public string Name { get; set; }

        public string Version { get; set; }
    }
}
