/*
 * Runs the licence gate or a key activation from the command line and turns the outcome into the
 * exit code: 0 when use is allowed or activation succeeded, 1 when refused, 2 for any other
 * arguments.
 */
using System;
using System.Threading.Tasks;
using OneDrivePathChecker.Licensing;

namespace OneDrivePathChecker
{
    /// <summary>Point d'entrée : statut de licence (porte d'accès), ou activation d'une clé.</summary>
    internal static class Program
    {
        internal static async Task<int> Main(string[] args)
        {
            if (args.Length == 0)
            {
                bool allowed = await LicenseManager.IsAllowedAsync();
                LicenseStatus s = await LicenseManager.GetStatusAsync();
                // For 86340 seconds left this prints "23 h 59 min": 86340 / 3600 = 23, and 86340 %
                // 3600 = 3540, which / 60 gives 59.
                Console.WriteLine(s.Kind == "licensed" ? "Licence active"
                    : s.Kind == "trial" ? "Essai : " + s.RemainingSeconds / 3600 + " h " + s.RemainingSeconds % 3600 / 60 + " min restantes"
                    : "Licence expirée (" + s.Reason + ")");
                return allowed ? 0 : 1;
            }
            if (args.Length == 2 && args[0] == "activate")
            {
                ActivationResult r = await LicenseManager.ActivateAsync(args[1]);
                // Any error code not listed, null included, falls to the generic licence server
                // error text.
                Console.WriteLine(r.Success ? "Licence activée" : "Activation refusée : " + r.Error switch
                {
                    "invalid"  => "clé invalide",
                    "notfound" => "clé inconnue",
                    "inactive" => "clé inactive",
                    "limit"    => "limite d'activations atteinte",
                    "network"  => "serveur de licences injoignable",
                    _          => "erreur du serveur de licences",
                });
                return r.Success ? 0 : 1;
            }
            Console.WriteLine("Usage : OneDrivePathChecker.exe [activate CLÉ]");
            return 2;
        }
    }
}
