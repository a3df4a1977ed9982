using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace OneDrivePathChecker.Licensing
{
    /// <summary>Réponse de l'API de licence ; StatusCode 0 = aucune réponse.</summary>
    internal sealed class ApiResult
    {
        public bool Ok;
        public int StatusCode;
        public Dictionary<string, object> Data;   // null si le corps n'est pas un objet JSON
    }

    /// <summary>
    /// Client des points publics (JSON, sans clé d'API) de l'API de licence Dodo Payments.
    /// OPC_LICENSE_API remplace l'adresse de base, par exemple par le serveur de substitution de stubs/.
    /// </summary>
    internal static class DodoClient
    {
        private static readonly HttpClient Http = new HttpClient();

        public static async Task<ApiResult> PostAsync(string path, object body)
        {
            string baseUrl = Environment.GetEnvironmentVariable("OPC_LICENSE_API") ?? "https://live.dodopayments.com";
            try
            {
                using HttpResponseMessage resp = await Http.PostAsync(baseUrl + path,
                    new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json")).ConfigureAwait(false);
                string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                Dictionary<string, object> data = null;
                try { data = Json.Parse(text); } catch { }
                return new ApiResult { Ok = resp.IsSuccessStatusCode, StatusCode = (int)resp.StatusCode, Data = data };
            }
            catch { return new ApiResult(); }   // pas de réponse : refus de connexion, nom inconnu, délai dépassé
        }
    }
}
