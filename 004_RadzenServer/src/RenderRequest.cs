/*
 * Request payload naming a file, its source and a layout flag.
 */
namespace Radzen.Server
{
  public class RenderRequest
  {
    public string FileName { get; set; }

    public string Source { get; set; }

    public bool Layout { get; set; }
  }
}
