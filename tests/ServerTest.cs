/*
 * Base of the tests: each test gets a fresh stand-in signature server on the address App.config
 * names, serving the sample data, with the server's request lines caught in ServerOutput, and an
 * empty token cache in User mode. Tests run one at a time, since they share the port, Mono's
 * registry and the client's singletons.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using bralevia.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace bralevia.Tests
{
    public abstract class ServerTest : IDisposable
    {
        /// <summary>Where an installed Outlook 2016 keeps its name and default profile.</summary>
        protected const string Outlook = @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Office\16.0\Outlook";

        protected readonly StringWriter ServerOutput = new StringWriter();
        protected static readonly string Sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample");
        private SignatureServer.Server _server;

        protected ServerTest()
        {
            Log.Init();
            Console.SetOut(ServerOutput);
            StartServer(Sample);
            SetRunMode(RunMode.User);
        }

        /// <summary>
        /// Starts the stand-in server on the given data folder.
        /// </summary>
        protected void StartServer(string dataPath)
        {
            _server = new SignatureServer.Server(new Uri(ConfigurationManager.AppSettings["ServiceBaseURL"]).Port, dataPath);
            _server.Start();
        }

        public virtual void Dispose()
        {
            _server.Stop();
        }

        protected void StopServer()
        {
            _server.Stop();
        }

        /// <summary>
        /// Switches the run mode as the /ad switch would and empties the token cache.
        /// </summary>
        protected static void SetRunMode(RunMode mode)
        {
            typeof(Program).GetProperty("CurrentRunMode").SetValue(null, mode);
            typeof(AuthorizationManager).GetMethod("ResetAuthCache", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(AuthorizationManager.Get, null);
        }
    }
}
