/*
 * Answer of api/tns/detect: a detected path, or an Error text.
 */
namespace DorleRel.Desktop.Models;

public sealed class TnsDetectResult
{
    public string Path { get; set; } = "";
    public string Error { get; set; } = "";
}
