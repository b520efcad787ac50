using System.Net.Http;

namespace Utilities
{
    public class NetworkChecker
    {
        /// <summary>
        /// Prüft, ob eine HTTPS-Adresse erreichbar ist.
        /// </summary>
        /// <param name="url">HTTPS-Adresse als String</param>
        /// <returns>True, wenn erreichbar, sonst False</returns>
        public static async Task<bool> CanReachHttpsUrlAsync(string url)
        {
            // Only HttpRequestException is caught. A timeout surfaces as TaskCanceledException and
            // propagates, as does a malformed or null address.
            try
            {
                using var client = new HttpClient();
                var response = await client.GetAsync(url);
                // Redirects are followed by the default handler. Any final status outside 2xx
                // counts as unreachable.
                return response.IsSuccessStatusCode;
            }
            catch (HttpRequestException)
            {
                return false;
            }
        }

        /// <summary>
        /// Prüft, ob eine HTTPS-Adresse als Uri erreichbar ist.
        /// </summary>
        /// <param name="uri">HTTPS-Adresse als Uri</param>
        /// <returns>True, wenn erreichbar, sonst False</returns>
        public static async Task<bool> CanReachHttpsUrlAsync(Uri uri)
        {
            // Same rules as the string overload.
            try
            {
                using var client = new HttpClient();
                var response = await client.GetAsync(uri);
                return response.IsSuccessStatusCode;
            }
            catch (HttpRequestException)
            {
                return false;
            }
        }
    }
}
