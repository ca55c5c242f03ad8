using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxveLor.Core
{
    /// <summary>
    /// Impostazioni dell'agent in un unico file JSON (config.json nella cartella dati comune).
    /// Il segreto ricevuto all'attivazione è salvato protetto con DPAPI (ambito macchina).
    /// </summary>
    public sealed class AgentConfig
    {
        /// <summary>
        /// This sits in the machine-wide data folder, so every process and account on the machine
        /// reads and writes the same file.
        /// </summary>
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BrideMex", "Shield", "config.json");

        // Nessun valore predefinito: lo imposta l'installer o l'operatore.
        public string? PanelUrl { get; set; }
        public string? Uuid { get; set; }
        public string? LicenseKey { get; set; }
        public string? MachineId { get; set; }
        public string? LicenseStatus { get; set; }
        public string? LicenseValidUntil { get; set; }
        /// <summary>Segreto dell'agent cifrato con DPAPI, in Base64.</summary>
        public string? ProtectedSecret { get; set; }

        /// <summary>
        /// These defaults apply to a new config and to any property missing from the file.
        /// </summary>
        public bool RtpEnabled { get; set; } = true;
        public bool AutoQuarantine { get; set; } = true;
        public bool IncrementalScan { get; set; } = true;
        public bool SignatureAutoUpdate { get; set; } = true;
        public int QuarantineRetentionDays { get; set; } = 30;

        public bool ScheduledScanEnabled { get; set; } = true;
        public int ScheduledScanIntervalHours { get; set; } = 24;
        public string ScheduledScanKind { get; set; } = "quick";
        public bool QuickScanEnabled { get; set; } = true;
        public int QuickScanDays { get; set; } = 1;
        public int QuickScanHour { get; set; } = 12;
        public bool FullScanEnabled { get; set; } = true;
        public int FullScanDays { get; set; } = 7;
        public int FullScanHour { get; set; } = 12;
        public string? LastQuickUtc { get; set; }
        public string? LastFullUtc { get; set; }
        public string? LastScanUtc { get; set; }

        public static AgentConfig Load()
        {
            try
            {
                // A JSON "null" file also falls back to defaults.
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(FilePath)) ?? new AgentConfig();
            }
            catch { /* file illeggibile: valori predefiniti */ }
            return new AgentConfig();
        }

        /// <summary>Scrive un file temporaneo e poi sostituisce quello esistente.</summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Each save uses its own temporary name, so two saves never write the same temporary
            // file. The target is replaced only after the whole content has been written.
            var tmp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, overwrite: true);
        }

        public string? GetSecret()
        {
            if (string.IsNullOrEmpty(ProtectedSecret)) return null;
            // With LocalMachine scope, any process on this machine can decrypt the secret; a copy
            // of the file on another machine cannot. Bad Base64 or bad data throws here.
            var data = ProtectedData.Unprotect(Convert.FromBase64String(ProtectedSecret), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(data);
        }

        public void SetSecret(string? secret)
        {
            // A null or empty secret clears the stored value, and IsActivated becomes false.
            ProtectedSecret = string.IsNullOrEmpty(secret)
                ? null
                : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.LocalMachine));
        }

        /// <summary>
        /// Derived properties are not written to the file.
        /// </summary>
        [JsonIgnore]
        public bool IsActivated => !string.IsNullOrEmpty(Uuid) && !string.IsNullOrEmpty(ProtectedSecret);

        /// <summary>
        /// An expiry date that parses and is in the past overrides the stored status. A date that
        /// is missing or doesn't parse falls back to the stored status, or to "unknown" when that
        /// is empty.
        /// </summary>
        [JsonIgnore]
        public string EffectiveLicenseStatus =>
            DateTimeOffset.TryParse(LicenseValidUntil, out var until) && until < DateTimeOffset.UtcNow
                ? "expired"
                : string.IsNullOrEmpty(LicenseStatus) ? "unknown" : LicenseStatus;

        /// <summary>
        /// Only "active" and "trial" count as licensed, and only once both uuid and secret are
        /// present.
        /// </summary>
        [JsonIgnore]
        public bool IsLicensed => IsActivated && EffectiveLicenseStatus is "active" or "trial";

        /// <summary>Identificativo stabile della macchina: SHA-256 del nome macchina.</summary>
        public static string ComputeMachineId() =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName))).ToLowerInvariant();
    }
}
