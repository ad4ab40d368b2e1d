using Microsoft.AspNetCore.Components.Authorization;

namespace Radzen.Server;

/// <summary>
///  Request to save a file.
///</summary> 
public class SaveFileRequest 
{
    /// <summary>
    /// Gets or sets the file name.
    /// </summary>
    public string FileName { get; set; }

    /// <summary>
    /// Gets or sets the source.
    /// </summary>
    public string Source { get; set; }
}
