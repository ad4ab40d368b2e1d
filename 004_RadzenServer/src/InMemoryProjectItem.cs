/*
 * Presents a Razor source string held in memory to the Razor engine as if it were a file, so it
 * can be compiled without disk access. The one file name serves as base, file and physical path,
 * and Exists is always true. Each Read returns a new UTF-8 stream over the source.
 */
using System.IO;
using System.Text;
using Microsoft.AspNetCore.Razor.Language;

namespace Radzen.Server
{
    /// <summary>
    /// In-memory Razor component
    /// </summary>
    public class InMemoryProjectItem : RazorProjectItem
    {
        private readonly string fileKind = FileKinds.Component;

        private readonly string source;
        private readonly string fileName;

        /// <inheritdoc />
        public override string BasePath { get => fileName; }

        /// <inheritdoc />
        public override string FilePath { get => fileName; }

        /// <inheritdoc />
        public override string PhysicalPath { get => fileName; }

        /// <inheritdoc />
        public override bool Exists { get => true; }

        /// <inheritdoc />
        public override Stream Read()
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(source));
        }

        /// <inheritdoc />
        public override string FileKind { get => fileKind; }

        /// <summary>
        /// Creates a new instance
        /// </summary>
        public InMemoryProjectItem(string source, string fileName = "Page.razor", string fileKind = "component")
        {
            this.source = source;
            this.fileName = fileName;
            // The constructor argument replaces the field's initial value, so an item gets
            // "component" unless the caller passes another kind.
            this.fileKind = fileKind;
        }
    }
}
