/*
 * Extends WebClient so every HTTP request it builds carries a user-agent with the executing
 * assembly's version and, once a token is set, a bearer Authorization header.
 */
using System;
using System.Reflection;
using System.Net;

namespace bralevia
{
   public class TELLERAWebClient : WebClient
   {
      private string _accessToken;

      protected override WebRequest GetWebRequest(System.Uri address)
      {
         HttpWebRequest request = base.GetWebRequest(address) as HttpWebRequest;

         if (request != null)
         {
            request.UserAgent = string.Format("Quarolio Client version {0}", Assembly.GetExecutingAssembly().GetName().Version);
            if (_accessToken != null)
            {
               request.Headers.Add("Authorization", String.Format("Bearer {0}", _accessToken));
            }
         }

         return request ?? base.GetWebRequest(address);
      }


      /// <summary>
      /// The field is read each time a request is built, so a new token applies from the next
      /// request on.
      /// </summary>
      public void SetAccessToken(string token)
      {
         _accessToken = token;
      }
   }


}
