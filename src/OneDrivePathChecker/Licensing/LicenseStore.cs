/*
 * Persists license state as one encrypted blob, copied to two files and a per-user registry value,
 * and rebuilds a single state from whichever copies decode. Save serializes the fields to JSON,
 * protects them with the machine-scope data protection API and a fixed entropy, and Base64-encodes
 * the result. Load reads every copy through ReadAll and Decode, drops unreadable ones, and merges
 * the rest field by field; on first run it starts the trial at the current time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace OneDrivePathChecker.Licensing
{
    /// <summary>
    /// État de licence persisté sur les trois supports.
    /// Le début d'essai retenu est le plus ancien (min UTC) parmi les supports lisibles.
    /// </summary>
    internal sealed class LicenseState
    {
        public long TrialStart;        // Unix UTC, 0 = jamais démarré
        public long LastSeen;          // Unix UTC du dernier contrôle (détection d'horloge reculée)
        public string Key;
        public string InstanceId;
        public long LastValidated;     // Unix UTC de la dernière revalidation serveur réussie
        public bool Revoked;
        /// <summary>
        /// The state counts as activated only when both the key and the server-issued instance id
        /// are non-empty.
        /// </summary>
        public bool IsActivated => !string.IsNullOrEmpty(Key) && !string.IsNullOrEmpty(InstanceId);
    }

    /// <summary>
    /// Persistance : AppData + ProgramData + HKCU.
    /// Ce n'est pas inviolable — on ne cherche pas à l'être.
    /// </summary>
    internal static class LicenseStore
    {
        private const string RegistryValue = "LicenseState";
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("OPC.license.v1");

        /// <summary>
        /// Rebuilt on every access from the roaming and the all-users application data folders.
        /// </summary>
        private static string[] Files => new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "OneDrivePathChecker", "license.dat"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                         "OneDrivePathChecker", "license.dat"),
        };

        public static LicenseState Load()
        {
            // Lectures tolérantes : on prend le début d'essai le plus ancien parmi les supports lisibles.
            var result = new LicenseState();
            foreach (LicenseState s in ReadAll())
            {
                // Zero trial starts are skipped, so an empty copy cannot win; copies holding 1000
                // and 900 give 900.
                if (s.TrialStart > 0 && (result.TrialStart == 0 || s.TrialStart < result.TrialStart))
                    result.TrialStart = s.TrialStart;
                // The latest LastSeen across copies wins, and a single copy marked revoked makes
                // the merged state revoked.
                if (s.LastSeen > result.LastSeen) result.LastSeen = s.LastSeen;
                if (s.Revoked) result.Revoked = true;
                // Key, instance id and validation time come from the activated copy validated most
                // recently; on a tie, the copy later in read order wins.
                if (s.IsActivated && s.LastValidated >= result.LastValidated)
                {
                    result.Key = s.Key; result.InstanceId = s.InstanceId; result.LastValidated = s.LastValidated;
                }
            }
            if (result.TrialStart == 0)
            {
                // With no readable trial start, the trial begins now; this is persisted only when
                // the caller saves.
                result.TrialStart = result.LastSeen = Clock.Now;   // premier lancement
                Log.Write("[LIC] Premier lancement — début de l'essai de 24 h", "INFO");
            }
            return result;
        }

        public static void Save(LicenseState state)
        {
            string json = Json.Serialize(new Dictionary<string, object>
            {
                ["trialStart"]    = state.TrialStart,
                ["lastSeen"]      = state.LastSeen,
                ["key"]           = state.Key,
                ["instanceId"]    = state.InstanceId,
                ["lastValidated"] = state.LastValidated,
                ["revoked"]       = state.Revoked,
            });
            // Machine scope lets any account on this computer decrypt the copies, and Decode must
            // pass the same entropy to Unprotect.
            string blob = Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.LocalMachine));

            // Each target is written independently; a failure is logged and the remaining targets
            // are still tried.
            foreach (string f in Files)
            {
                try { Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f, blob, Encoding.ASCII); }
                catch (Exception ex) { Log.Write("[LIC] Écriture " + f + " impossible : " + ex.Message, "WARN"); }
            }
            try
            {
                using RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Talvedex Consulting\OneDrivePathChecker");
                key?.SetValue(RegistryValue, blob, RegistryValueKind.String);
            }
            catch (Exception ex) { Log.Write("[LIC] Écriture registre impossible : " + ex.Message, "WARN"); }
        }

        /// <summary>
        /// Files are read first, then the registry value; missing or unreadable sources are
        /// silently skipped, and only copies that decode are yielded.
        /// </summary>
        private static IEnumerable<LicenseState> ReadAll()
        {
            var blobs = new List<string>();
            foreach (string f in Files)
            {
                try { if (File.Exists(f)) blobs.Add(File.ReadAllText(f)); } catch { }
            }
            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Talvedex Consulting\OneDrivePathChecker");
                if (key?.GetValue(RegistryValue) is string b) blobs.Add(b);
            }
            catch { }

            foreach (string blob in blobs)
            {
                LicenseState s = Decode(blob);
                if (s != null) yield return s;
            }
        }

        /// <summary>
        /// Any failure in Base64 decoding, decryption or JSON parsing returns null, so a damaged
        /// copy is ignored rather than thrown; a missing revoked field reads as false.
        /// </summary>
        private static LicenseState Decode(string blob)
        {
            try
            {
                byte[] raw = ProtectedData.Unprotect(Convert.FromBase64String(blob.Trim()), Entropy, DataProtectionScope.LocalMachine);
                Dictionary<string, object> d = Json.Parse(Encoding.UTF8.GetString(raw));
                return new LicenseState
                {
                    TrialStart    = Json.Long(d, "trialStart"),
                    LastSeen      = Json.Long(d, "lastSeen"),
                    Key           = Json.Str(d, "key"),
                    InstanceId    = Json.Str(d, "instanceId"),
                    LastValidated = Json.Long(d, "lastValidated"),
                    Revoked       = Json.Bool(d, "revoked") == true,
                };
            }
            catch { return null; }   // blob corrompu → ignoré, jamais fatal
        }
    }
}
