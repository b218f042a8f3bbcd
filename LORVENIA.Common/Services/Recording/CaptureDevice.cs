/*
 * Holds one capture device's identifier, display name and two optional alternate name strings.
 */
namespace LORVENIA.Common.Services.Recording;

public class CaptureDevice
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? DshowAltName { get; set; }
    public string? PulseDescription { get; set; }
}
