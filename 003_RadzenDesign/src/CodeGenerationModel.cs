using System.Collections.Generic;

namespace Radzen.Design
{
    /// <summary>
    /// Code generation model.
    /// </summary>
    public abstract class CodeGenerationModel
    {
        /// <summary>
        /// Model type.
        /// </summary>
        public abstract ModelType Type { get; }

        /// <summary>
        /// Full path.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Templates to render.
        /// </summary>
        public IReadOnlyList<string> Templates { get; set; }

        /// <summary>
        /// Name for type.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Namespace for the type.
        /// </summary>
        public string Namespace { get; set; }

        /// <summary>
        /// Overwrite the existing file?
        /// </summary>
        public bool Overwrite { get; set; }
    }
}
