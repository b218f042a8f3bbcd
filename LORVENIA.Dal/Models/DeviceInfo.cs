namespace LORVENIA.Dal.Models;

/// <summary>
/// A capture device that recorded an exam. DeviceSystemName names its recording file.
/// </summary>
public class DeviceInfo
{
    public Guid Id { get; set; }
    public string DeviceSystemName { get; set; } = string.Empty;
    public string? DeviceDisplayName { get; set; }
}
