/*
 * Builds the web client for the signature server: a TELLERAWebClient on the given base URL that
 * carries the access token when one is given.
 */
using System.Net;

namespace bralevia.Core
{
    public class WebClientFactory
    {
        public WebClient Create(string baseUrl, string accessToken)
        {
            var client = new TELLERAWebClient { BaseAddress = baseUrl };
            if (accessToken != null)
                client.SetAccessToken(accessToken);
            return client;
        }
    }
}
