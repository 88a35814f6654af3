using Microsoft.Win32;

namespace PeldeNor.Audio;

/// <summary>
/// Reads the Windows privacy switches for the microphone (CapabilityAccessManager consent store)
/// without opening a device, so it never prompts and is cheap enough to poll.
/// </summary>
public static class MicPermissionService
{
    private const string ConsentKey = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    public static MicPermissionStatus GetStatus()
    {
        try
        {
            // The device-wide switch, the user's switch and the desktop-apps switch must all allow.
            var values = new[]
            {
                Read(Registry.LocalMachine, ConsentKey),
                Read(Registry.CurrentUser, ConsentKey),
                Read(Registry.CurrentUser, ConsentKey + @"\NonPackaged"),
            };
            if (values.Any(v => string.Equals(v, "Deny", StringComparison.OrdinalIgnoreCase))) return MicPermissionStatus.Denied;
            if (values.Any(v => string.Equals(v, "Allow", StringComparison.OrdinalIgnoreCase))) return MicPermissionStatus.Allowed;
            return MicPermissionStatus.Unknown;
        }
        catch
        {
            return MicPermissionStatus.Unknown;
        }
    }

    private static string? Read(RegistryKey hive, string path)
    {
        using var key = hive.OpenSubKey(path);
        return key?.GetValue("Value") as string;
    }
}
