using Newtonsoft.Json;
using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace IxleZa
{
    /// <summary>
    /// Journal du service et requêtes à l'API de licence
    /// </summary>
    public static class Utils
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        private static readonly object _logLock = new object();

        // Une ligne datée dans le journal à côté de l'exécutable
        public static void Log(string message)
        {
            lock (_logLock)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Service1.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }

        // Envoi du dictionnaire en JSON à l'API (réglage ApiUrl), retourne le corps de la réponse ou "" en cas d'échec
        public static async Task<string> AskServiceApi(Md_Dictionnary json, Authorization authorization)
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, ConfigurationManager.AppSettings["ApiUrl"]))
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(json), Encoding.UTF8, "application/json");

                    if (!string.IsNullOrEmpty(authorization?.Token))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authorization.Token);
                    }

                    using (HttpResponseMessage response = await _httpClient.SendAsync(request))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            return await response.Content.ReadAsStringAsync();
                        }

                        Log($"Réponse API en erreur : {(int)response.StatusCode} {response.ReasonPhrase}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"Exception requête API : {ex.Message}");
            }

            return "";
        }

        // Vérification que l'API répond (action Log de la pipe)
        public static async Task<Md_Response_Dictionnary> VerifAskServiceApi(Md_Dictionnary json)
        {
            return new Md_Response_Dictionnary()
            {
                { "JsonSendAPI", JsonConvert.SerializeObject(json) },
                { "JsonGetAPI", await AskServiceApi(json, null) }
            };
        }
    }
}
