namespace OneDrivePathChecker.Licensing
{
    /// <summary>Statut calculé par LicenseManager : licence, essai en cours ou expiré.</summary>
    internal sealed class LicenseStatus
    {
        public string Kind;              // "licensed" | "trial" | "expired"
        public long RemainingSeconds;    // essai : secondes restantes
        public string Reason;            // expiré : "offline" | "revoked" | "clock" | "trial"
        public bool IsAllowed => Kind != "expired";

        public static LicenseStatus Licensed() => new LicenseStatus { Kind = "licensed" };
        public static LicenseStatus Trial(long remainingSeconds) => new LicenseStatus { Kind = "trial", RemainingSeconds = remainingSeconds };
        public static LicenseStatus Expired(string reason) => new LicenseStatus { Kind = "expired", Reason = reason };
    }

    /// <summary>Résultat d'une activation ; Error porte un code de LicenseManager.ActivateAsync.</summary>
    internal sealed class ActivationResult
    {
        public bool Success;
        public string Error;
    }
}
