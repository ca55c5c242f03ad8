using System.IO;
using System.Text.Json;

namespace IxveLor.Core.Scanning;

/// <summary>
/// Percorsi esclusi dalle scansioni, salvati in whitelist.json. Una voce copre il file
/// stesso e tutto ciò che sta sotto di essa, senza distinguere maiuscole e minuscole.
/// </summary>
public sealed class WhitelistManager
{
    private readonly object _lock = new();
    private List<string>? _entries;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "BrideMex", "Shield", "whitelist.json");

    /// <summary>
    /// Loaded on first use; every caller reaches it under the lock.
    /// </summary>
    private List<string> Entries => _entries ??= Load();

    private static List<string> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? [];
        }
        catch { /* file corrotto: si riparte da una lista vuota */ }
        return [];
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(Entries));
    }

    /// <summary>Un percorso vuoto non viene aggiunto: coprirebbe ogni file.</summary>
    public void Add(string path)
    {
        // Paths are stored as given, without trimming or normalizing.
        if (string.IsNullOrWhiteSpace(path)) return;
        lock (_lock)
        {
            // Duplicates are matched ignoring case; the first spelling is kept.
            if (Entries.Contains(path, StringComparer.OrdinalIgnoreCase)) return;
            Entries.Add(path);
            Save();
        }
    }

    public void Remove(string path)
    {
        lock (_lock)
        {
            if (Entries.RemoveAll(e => string.Equals(e, path, StringComparison.OrdinalIgnoreCase)) > 0)
                Save();
        }
    }

    public List<string> All()
    {
        // Returns a copy, so callers cannot change the list outside the lock.
        lock (_lock) return Entries.ToList();
    }

    public bool IsWhitelisted(string path)
    {
        lock (_lock)
        {
            foreach (var entry in Entries)
            {
                if (string.Equals(entry, path, StringComparison.OrdinalIgnoreCase)) return true;
                // Trailing separators are dropped so that an entry with or without one covers the
                // same children. The separator check after the prefix keeps a folder from matching
                // a sibling whose name merely starts the same way.
                var dir = entry.TrimEnd('\\', '/');
                if (path.Length > dir.Length && path.StartsWith(dir, StringComparison.OrdinalIgnoreCase)
                    && path[dir.Length] is '\\' or '/')
                    return true;
            }
            return false;
        }
    }
}
