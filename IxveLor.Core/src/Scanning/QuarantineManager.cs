using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxveLor.Core.Scanning;

/// <summary>
/// Quarantena locale: il file viene tolto dal suo percorso e i suoi byte, offuscati con
/// XOR, finiscono in una cartella riservata, così non può essere eseguito per errore.
/// Accanto a ogni blob un file JSON tiene percorso originale, minaccia, data, dimensione
/// e SHA-256; il ripristino riporta il file originale al suo posto.
/// </summary>
public sealed class QuarantineManager
{
    private static readonly byte[] XorKey = Encoding.UTF8.GetBytes("IxveLor-Q");

    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "BrideMex", "Shield", "Quarantine");

    /// <summary>
    /// Counts blobs, not metadata, so an orphan .json does not add to the total.
    /// </summary>
    public int Count() => !Directory.Exists(Dir)
        ? 0
        : Directory.EnumerateFiles(Dir, "*.quarantine").Count();

    public List<Ipc.QuarantineItem> List()
    {
        var items = new List<Ipc.QuarantineItem>();
        if (!Directory.Exists(Dir)) return items;
        foreach (var meta in Directory.EnumerateFiles(Dir, "*.json"))
        {
            try
            {
                var d = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(meta));
                if (d is null) continue;
                items.Add(new Ipc.QuarantineItem
                {
                    Id = d.GetValueOrDefault("id").GetString()
                         ?? Path.GetFileNameWithoutExtension(meta),
                    Path = d.GetValueOrDefault("original_path").GetString()
                           ?? string.Empty,
                    Threat = d.GetValueOrDefault("threat").GetString()
                             ?? string.Empty,
                    Date = d.GetValueOrDefault("quarantined_at").GetString()
                           ?? string.Empty,
                    Sha256 = d.TryGetValue("sha256", out var sha) ? sha.GetString() : null,
                    Size = d.TryGetValue("size", out var sz) && sz.TryGetInt64(out var n) ? n : 0,
                });
            }
            catch { /* metadato corrotto: si passa agli altri */ }
        }
        // The order is by ISO-8601 "o" strings, which sort chronologically because all of them are
        // written in UTC.
        return items.OrderByDescending(i => i.Date).ToList();
    }

    public string Quarantine(string originalPath, string threatName)
    {
        var path = EnsureSecured();
        var id = Guid.NewGuid().ToString("N");
        var blob = Path.Combine(path, id + ".quarantine");
        var meta = Path.Combine(path, id + ".json");

        // The whole file is read into memory; the realtime path already caps files at 150 MB.
        var data = File.ReadAllBytes(originalPath);
        // Hash in chiaro: identifica il file senza doverlo decifrare.
        var sha256 = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        var size = data.Length;
        Neutralize(data);
        // The blob and metadata are written before the original is removed, so a crash leaves at
        // worst a duplicate, never a lost file.
        File.WriteAllBytes(blob, data);
        var json = new
        {
            id,
            original_path = originalPath,
            threat = threatName,
            quarantined_at = DateTimeOffset.UtcNow.ToString("o"),
            size,
            sha256,
        };
        File.WriteAllText(meta, JsonSerializer.Serialize(json));

        // Se l'originale non si lascia rimuovere, blob e metadati vengono eliminati e
        // l'errore passa al chiamante: nessuna voce "in quarantena" con il file infetto
        // ancora al suo posto.
        if (!TryRemoveOriginal(originalPath))
        {
            TryDelete(blob);
            TryDelete(meta);
            throw new IOException($"File bloccato da un altro processo, impossibile rimuoverlo: {originalPath}");
        }
        return id;
    }

    /// <summary>Rimuove il file originale, con qualche tentativo contro i blocchi transitori.</summary>
    private static bool TryRemoveOriginal(string path)
    {
        const int maxAttempts = 4;
        for (var i = 0; i < maxAttempts; i++)
        {
            try
            {
                // File.Delete does not throw for a missing file, so the return true only confirms
                // the path is gone.
                File.Delete(path);
                return true;
            }
            catch (FileNotFoundException)
            {
                return true; // già rimosso, niente da fare
            }
            catch (DirectoryNotFoundException)
            {
                return true;
            }
            catch
            {
                try
                {
                    // Toglie un eventuale attributo di sola lettura prima del prossimo tentativo.
                    File.SetAttributes(path, FileAttributes.Normal);
                } catch { /* ignora */ }
                // Four attempts with 250 ms pauses give up to about 1 s of blocking on the calling
                // thread.
                Thread.Sleep(250);
            }
        }
        // Ultimo controllo: conta solo che il file non ci sia più.
        return !File.Exists(path);
    }

    /// <summary>Esito di un ripristino.</summary>
    public readonly struct RestoreResult
    {
        public readonly bool Ok;
        public readonly string Message;

        public RestoreResult(bool ok, string message)
        {
            Ok = ok;
            Message = message;
        }
    }

    public RestoreResult Restore(string id)
    {
        // The id is joined to the path unchecked; it is expected to be a 32-hex GUID from
        // Quarantine.
        var metaFile = Path.Combine(Dir, id + ".json");
        var blobFile = Path.Combine(Dir, id + ".quarantine");
        if (!File.Exists(metaFile) || !File.Exists(blobFile))
            return new(false, "Elemento non trovato in quarantena.");
        string origin;
        try
        {
            var d = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(metaFile));
            origin = d?["original_path"].GetString() ?? "";
            if (origin == "") return new(false, "Metadati incompleti: percorso originale mancante.");
        }
        catch { return new(false, "Metadati illeggibili."); }

        // Se il file originale è già al suo posto, identico, si chiude soltanto la voce.
        if (File.Exists(origin) && SameContent(origin, blobFile))
        {
            Delete(id);
            return new(true, "Il file era già tornato al suo posto: voce chiusa.");
        }

        try
        {
            var dir = Path.GetDirectoryName(origin);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var data = File.ReadAllBytes(blobFile);
            Neutralize(data);
            // This overwrites any different file now at the original path.
            File.WriteAllBytes(origin, data);
        }
        catch (UnauthorizedAccessException)
        {
            return new(false, "Accesso negato: il percorso è protetto da Windows (TrustedInstaller). "
                              + "Il file resta in quarantena.");
        }
        catch (Exception ex)
        {
            return new(false, $"Ripristino fallito: {ex.Message}");
        }

        // Quarantine files are removed only after the write succeeds, so a failed restore keeps
        // the entry.
        TryDelete(blobFile);
        TryDelete(metaFile);
        return new(true, "File ripristinato.");
    }

    private static bool SameContent(string original, string blobPath)
    {
        try
        {
            var blob = File.ReadAllBytes(blobPath);
            Neutralize(blob);
            var orig = File.ReadAllBytes(original);
            return orig.Length == blob.Length && orig.AsSpan().SequenceEqual(blob);
        }
        catch { return false; }
    }

    public void Delete(string id)
    {
        foreach (var ext in new[] { ".quarantine", ".json" })
            TryDelete(Path.Combine(Dir, id + ext));
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
    }

    public int PurgeOlderThan(int days)
    {
        // Zero or negative days purges nothing rather than everything.
        if (days <= 0 || !Directory.Exists(Dir)) return 0;
        var cutoff = DateTimeOffset.UtcNow.AddDays(-days);
        var removed = 0;
        foreach (var meta in Directory.EnumerateFiles(Dir, "*.json"))
        {
            try
            {
                var d = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(meta));
                var raw = d?.GetValueOrDefault("quarantined_at").GetString();
                // Entries without a parseable date are never purged.
                if (raw != null
                    && DateTimeOffset.TryParse(raw, out var when) && when < cutoff)
                {
                    Delete(Path.GetFileNameWithoutExtension(meta));
                    removed++;
                }
            }
            catch { /* metadato corrotto: si salta */ }
        }
        return removed;
    }

    /// <summary>Crea la cartella e la riserva a SYSTEM e agli amministratori, senza
    /// ereditare altre regole: gli utenti senza privilegi non possono accedervi.
    /// Se è già protetta, di proprietà e con regole soltanto loro, non viene toccata.</summary>
    public static string EnsureSecured()
    {
        var di = Directory.CreateDirectory(Dir);
        try
        {
            var sec = di.GetAccessControl(System.Security.AccessControl.AccessControlSections.Access
                                          | System.Security.AccessControl.AccessControlSections.Owner);
            var trusted = new[] { System.Security.Principal.WellKnownSidType.LocalSystemSid,
                                  System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid }
                .Select(sid => new System.Security.Principal.SecurityIdentifier(sid, null)).ToArray();
            // A protected folder is trusted as-is only when its owner and every rule are SYSTEM or
            // Administrators: one pre-created by a user is secured again.
            if (sec.AreAccessRulesProtected
                && trusted.Contains(sec.GetOwner(typeof(System.Security.Principal.SecurityIdentifier)))
                && sec.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier))
                    .Cast<System.Security.AccessControl.AuthorizationRule>().All(r => trusted.Contains(r.IdentityReference)))
                return Dir;
            // Inherited and existing explicit rules are dropped, and the Administrators take
            // ownership, so only the two rules added below remain.
            sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (System.Security.AccessControl.AuthorizationRule rule in
                     sec.GetAccessRules(true, false, typeof(System.Security.Principal.SecurityIdentifier)))
                sec.PurgeAccessRules(rule.IdentityReference);
            sec.SetOwner(trusted[1]);
            foreach (var sid in trusted)
                sec.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                    sid,
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit
                        | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
            di.SetAccessControl(sec);
        }
        catch { /* ACL non applicabili: la cartella resta comunque utilizzabile */ }
        return Dir;
    }

    /// <summary>XOR simmetrico: applicato due volte riporta allo stato originale.</summary>
    private static void Neutralize(byte[] data)
    {
        for (var i = 0; i < data.Length; i++)
            data[i] ^= XorKey[i % XorKey.Length];
    }
}
