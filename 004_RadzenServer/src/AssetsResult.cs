using System.Collections.Generic;

namespace Radzen.Server
{
    /// <summary>
    /// Class AssetsResult.
    /// </summary>
    public class AssetsResult
    {
        /// <summary>
        /// Gets or sets the style sheets.
        /// </summary>
        /// <value>The style sheets.</value>
        public IEnumerable<string> StyleSheets { get; set; }
        /// <summary>
        /// Gets or sets the scripts.
        /// </summary>
        /// <value>The scripts.</value>
        public IEnumerable<string> Scripts { get; set; }
        /// <summary>
        /// Gets or sets the theme.
        /// </summary>
        /// <value>The theme.</value>
        public Theme Theme { get; set; }
    }

    /// <summary>
    /// Class Theme.
    /// </summary>
    public class Theme
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the location.
        /// </summary>
        /// <value>The location.</value>
        public string Location { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="Theme"/> is outdated.
        /// </summary>
        /// <value><c>true</c> if outdated; otherwise, <c>false</c>.</value>
        public bool Outdated { get; set; }
    }
}
