/*
 * Plain classes of settable properties, with no logic of their own, that carry what listing a
 * project, a directory, an image or a class member yields; each value is only what its setter is
 * given.
 */
using Radzen.Design;

namespace Radzen.Server
{
    /// <summary>
    /// A field, property or method of a class; Offset and Length cut its text out of FileName.
    /// </summary>
    public class Member
    {
        public MemberKind Kind { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Access { get; set; }
        /// <summary>
        /// With Offset 10 and Length 5 the member is characters 10 to 14 of the file's text;
        /// nothing here checks that they fit.
        /// </summary>
        public int Offset { get; set; }
        public int Length { get; set; }
        public string FileName { get; set; }
        public bool Hidden { get; set; }
        public IEnumerable<MemberAttribute> Attributes { get; set; }
        public Token Value { get; set; }
    }

    /// <summary>
    /// The listing of an opened project.
    /// </summary>
    public class ProjectResult
    {
        public string FilePath { get; set; }
        public bool Legacy { get; set; }
        public string Framework { get; set; }
        /// <summary>
        /// Framework is a single string beside the Frameworks list; nothing here ties the one to
        /// the other.
        /// </summary>
        public IEnumerable<string> Frameworks { get; set; }
        public string Sdk { get; set; }
        public IEnumerable<string> Components { get; set; }
        public IEnumerable<string> Vendors { get; set; }
        public IEnumerable<string> Files { get; set; }
        public IEnumerable<string> Directories { get; set; }
        public string Namespace { get; set; }
        public InteractivityType Interactivity { get; set; }
    }

    public class DirectoryResult
    {
        public IEnumerable<string> Files { get; set; }
        public IEnumerable<string> Directories { get; set; }
    }

    public class Image
    {
        public string Url { get; set; }
        public string FileName { get; set; }
    }
}
