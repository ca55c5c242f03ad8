using System.IO;

namespace IxveLor.Core.Scanning;

/// <summary>Radici delle scansioni: profili utente e unità fisse.</summary>
public static class ScanTargets
{
    private static readonly HashSet<string> NotProfiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Public", "Default", "Default User", "All Users",
    };

    /// <summary>I profili accanto a quello corrente (C:\Users\* su Windows). Il servizio gira come
    /// SYSTEM, il cui profilo non sta in C:\Users: si parte dalla cartella Public, se nota.</summary>
    public static IEnumerable<string> UserProfileRoots()
    {
        var home = Environment.GetEnvironmentVariable("PUBLIC")
                   ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var parent = Path.GetDirectoryName(home);
        if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent)) return [];
        try
        {
            return Directory.EnumerateDirectories(parent)
                .Where(d => !NotProfiles.Contains(Path.GetFileName(d))).ToList();
        }
        catch { return []; }
    }

    /// <summary>Radice di ogni unità fissa e pronta: le radici della scansione completa.</summary>
    public static IEnumerable<string> FixedDriveRoots() =>
        DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => d.RootDirectory.FullName);
}
