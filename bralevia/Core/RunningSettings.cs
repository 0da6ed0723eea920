/*
 * Downloads the settings document with a web client built for the base URL and access token,
 * decodes it as a JSONResult5 envelope, and returns its data only when the envelope's result flag
 * is true. Every failure, whether from the network, the certificate check or decoding, is logged
 * and becomes a null return, the same value a false result flag gives.
 */
using System;
using TELLERA.Protocols.ClientApp.ClientAppAPI5;
using System.Net;
using System.Runtime.CompilerServices;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Runtime.Serialization;

namespace bralevia.Core
{
    class RunningSettings
    {
        [Serializable]
        public class Params
        {
            public String ServiceBaseURL { get; set; }
            public String SettingsAddress { get; set; }
            public String AccessToken { get; set; }
        }

        public static ServerParams5 Fetch( Params p )
        {
            Log.Info("RunningSettings.Fetch enter.");

            ServerParams5 settings = null;

            try
            {
                using ( WebClient wc = new WebClientFactory().Create(p.ServiceBaseURL, p.AccessToken) )
                {
                    // The callback is assigned on the process-wide ServicePointManager, so from
                    // here on it governs every HTTPS request in the process, not just this client.
                    // A certificate is accepted only when there are no SSL policy errors.
                    ServicePointManager.ServerCertificateValidationCallback = (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
                    {
                        return sslPolicyErrors == SslPolicyErrors.None;
                    };

                    Log.Info("Getting data...");
                    var data = wc.DownloadData(p.SettingsAddress);
                    Log.Info("DONE getting data.");

                    var serializer = new DataContractJsonSerializer(typeof(JSONResult5));
                    using (var ms = new MemoryStream(data, false))
                    {
                        JSONResult5 rdata = null;
                        try
                        {
                            rdata = serializer.ReadObject(ms) as JSONResult5;
                        }
                        catch(SerializationException ex)
                        {
                            // The raw body is decoded with the system default code page for the
                            // log, and the exception then reaches the outer catch, which returns
                            // null.
                            Log.Critical("Serialization EXCEPTION: {0}, RAW data: {1}", ex.Message, System.Text.Encoding.Default.GetString(data));
                            throw ex;
                        }
                        
                        if ((rdata != null) && (rdata.result))
                        {
                            settings = rdata.data;
                        }
                    }
                    Log.Info("Response deserialized.");
                }

            }
            catch (Exception ex)
            {
                Log.Err("EXCEPTION: {0}", ex.Message);
                return null;
            }
            Log.Info("RunningSettings.Fetch leave.");
            return settings;
        }
    }
}
