/*
 * Decides whether the program may run, using persisted license state plus periodic server checks.
 * GetStatusAsync loads the state, revalidates an activated key when due, and otherwise applies the
 * trial window, then saves and caches the result; IsAllowedAsync reduces that result to a boolean.
 * ActivateAsync stores a new key and instance id under the same semaphore and clears the cache.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace OneDrivePathChecker.Licensing
{
    /// <summary>
    /// Orchestrateur de licence. Règle d'or : tout échec réseau se résout en faveur de l'utilisateur.
    /// </summary>
    internal static class LicenseManager
    {
        /// <summary>
        /// Allows one holder at a time, so a status computation and an activation never interleave
        /// their Load and Save.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim Gate = new System.Threading.SemaphoreSlim(1, 1);

        public static async Task<bool> IsAllowedAsync()
        {
            return (await GetStatusAsync().ConfigureAwait(false)).IsAllowed;
        }

        // Cache court : évite de relire le store à chaque appel. Invalidé à l'activation.
        private static LicenseStatus _cache;
        private static long _cacheAt;

        public static async Task<LicenseStatus> GetStatusAsync(bool force = false)
        {
            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                long now = Clock.Now;
                // A result under 20 seconds old is reused without reading the store, unless force
                // is set.
                if (!force && _cache != null && now - _cacheAt < 20L) return _cache;

                LicenseState s = LicenseStore.Load();
                // The clock counts as set back only when it is more than 300 seconds behind the
                // latest time seen: LastSeen 10000 and now 9600 gives true.
                bool clockBack = now + 300 < s.LastSeen;   // date système reculée
                if (!clockBack && now > s.LastSeen) s.LastSeen = now;

                LicenseStatus status = null;

                // 1) Licence active → revalidation périodique
                if (s.IsActivated && !s.Revoked)
                {
                    // The server is checked once 24 hours have passed since the last success; a
                    // failed check leaves LastValidated unchanged, so later calls retry.
                    if (now - s.LastValidated > 24L * 3600)
                    {
                        ApiResult r = await DodoClient.PostAsync("/licenses/validate",
                            new { license_key = s.Key, license_key_instance_id = s.InstanceId })
                            .ConfigureAwait(false);
                        // Null means the request failed or the field is missing, and that case
                        // changes no state.
                        bool? valid = r.Ok ? Json.Bool(r.Data, "valid") : null;
                        if (valid == true) { s.LastValidated = now; Log.Write("[LIC] Licence revalidée", "SUCCESS"); }
                        else if (valid == false) { s.Revoked = true; Log.Write("[LIC] Licence refusée par le serveur (valid=false)", "WARN"); }
                        else Log.Write("[LIC] Revalidation impossible (HTTP " + r.StatusCode + ") — tolérance hors ligne", "WARN");
                    }
                    // The license stays valid for up to 14 days after the last confirmation; a
                    // 15-day gap gives Expired("offline").
                    if (!s.Revoked)
                        status = now - s.LastValidated <= 14L * 24 * 3600
                               ? LicenseStatus.Licensed()
                               : LicenseStatus.Expired("offline");
                }

                // 2) Révoqué / remboursé / contesté → retour en mode essai (non destructif)
                if (status == null && s.Revoked) status = LicenseStatus.Expired("revoked");

                // 3) Essai
                if (status == null)
                {
                    // A trial started 23 hours ago leaves 3600 seconds, giving Trial(3600); a
                    // set-back clock expires the trial with reason "clock" whatever time remains.
                    long remaining = 24 * 3600 - (now - s.TrialStart);
                    status = clockBack ? LicenseStatus.Expired("clock")
                           : (remaining > 0 ? LicenseStatus.Trial(remaining)
                                            : LicenseStatus.Expired("trial"));
                }

                // The state is saved on every uncached call, so the advanced LastSeen and a
                // first-run TrialStart are persisted.
                LicenseStore.Save(s);
                _cache = status; _cacheAt = now;
                return status;
            }
            finally { Gate.Release(); }
        }

        // ---------------- Activation ----------------

        /// <summary>code : "ok" | "notfound" | "inactive" | "limit" | "network" | "invalid" | "error"</summary>
        public static async Task<ActivationResult> ActivateAsync(string key)
        {
            // Removes control, zero-width and byte-order-mark characters, then trims; a null key
            // becomes empty and fails the length check, returning "invalid" before any network
            // call.
            key = Regex.Replace(key ?? "", @"[\u0000-\u001F\u007F\u200B-\u200D\uFEFF]", "").Trim();
            if (key.Length < 8 || key.Length > 200) return new ActivationResult { Error = "invalid" };

            ApiResult r = await DodoClient.PostAsync("/licenses/activate",
                new { license_key = key, license_key_activation_name = Environment.MachineName })
                .ConfigureAwait(false);

            // Success needs an OK response with a non-empty id, which becomes the instance id sent
            // in later revalidations.
            string instanceId = r.Ok ? Json.Str(r.Data, "id") : null;
            if (!string.IsNullOrEmpty(instanceId))
            {
                await Gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    LicenseState s = LicenseStore.Load();
                    s.Key = key; s.InstanceId = instanceId;
                    s.LastValidated = Clock.Now; s.Revoked = false;
                    LicenseStore.Save(s);
                    _cache = null;   // forcer la relecture
                }
                finally { Gate.Release(); }
                Log.Write("[LIC] Licence activée (instance " + instanceId + ")", "SUCCESS");
                return new ActivationResult { Success = true, Error = "" };
            }

            string err;
            // 404, 403 and 422 map to notfound, inactive and limit, and status 0 maps to network.
            // Anything else, including an OK reply without an id, maps to error.
            switch (r.StatusCode)
            {
                case 404: err = "notfound"; break;
                case 403: err = "inactive"; break;
                case 422: err = "limit"; break;          // limite d'activations atteinte
                case 0:   err = "network"; break;
                default:  err = "error"; break;
            }
            Log.Write("[LIC] Activation refusée : HTTP " + r.StatusCode + " → " + err, "WARN");
            return new ActivationResult { Error = err };
        }

    }
}
