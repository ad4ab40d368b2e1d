/*
 * Supplies a Razor project file system with no files. Enumeration yields nothing, while any lookup
 * returns a new item that claims to exist and reads as an empty stream.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Razor.Language;

namespace Radzen.Server
{
    public class EmptyRazorProjectFileSystem : RazorProjectFileSystem
    {
        public override IEnumerable<RazorProjectItem> EnumerateItems(string basePath)
        {
            return Array.Empty<RazorProjectItem>();
        }

        /// <summary>
        /// Forwards with a null file kind, so both lookup overloads behave the same.
        /// </summary>
        [Obsolete]
        public override RazorProjectItem GetItem(string path) => GetItem(path, null);

        /// <summary>
        /// Path and file kind are ignored; each call builds an item whose paths, kind and content
        /// are all null.
        /// </summary>
        public override RazorProjectItem GetItem(string path, string fileKind)
            => new VirtualProjectItem(null, null, null, null, null, null);
    }

    /// <summary>
    /// Razor project item backed by an optional in-memory byte array instead of a file on disk.
    /// </summary>
    public class VirtualProjectItem : RazorProjectItem
    {
        public VirtualProjectItem(string basePath, string filePath, string physicalPath, string relativePhysicalPath, string fileKind, byte[] content)
        {
            BasePath = basePath;
            FilePath = filePath;
            PhysicalPath = physicalPath;
            RelativePhysicalPath = relativePhysicalPath;
            Content = content;
            FileKind = fileKind;
        }

        public override string BasePath { get; }

        public override string RelativePhysicalPath { get; }

        public override string FileKind { get; }

        public override string FilePath { get; }

        public override string PhysicalPath { get; }

        /// <summary>
        /// Always true, even for items built with null paths, so consumers treat every item as
        /// readable.
        /// </summary>
        public override bool Exists => true;

        public byte[] Content { get; set; }

        public override System.IO.Stream Read()
        {
            // Null content reads as an empty stream; otherwise the stream wraps the array, and
            // later writes to the array show through it.
            if (Content != null)
                return new System.IO.MemoryStream(Content);
            return new System.IO.MemoryStream();
        }
    }
}
