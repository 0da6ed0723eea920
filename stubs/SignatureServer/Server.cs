/*
 * STAND-IN for the signature server, which cannot be had here: a small HTTP server on 127.0.0.1
 * that answers the client's sign-in, settings, sync and image requests from a data folder.
 * server.json lists the users with their access codes (the first refresh token of each), the
 * domain token, the sync period, the sync flags, the signatures and the images;
 * signatures/<Name>.htm and .txt hold each signature ({{email}} becomes the user's e-mail),
 * signatures/filelist.xml the VML file list, and images/ the image files. Without an Images
 * list the sync reply carries no image list.
 * Usage: mono SignatureServer.exe <port> <data folder>
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using TELLERA.Protocols.ClientApp.ClientAppAPI5;

namespace SignatureServer
{
    /// <summary>
    /// Serve runs on one background thread and passes each request taken from the HttpListener to
    /// Handle; an exception in handling becomes a 500 reply carrying its message. Handle answers
    /// sign-in and image requests without a token. Every other request needs a bearer token found
    /// in _accessTokens whose ValidTill has not passed. Authorize removes the refresh token it is
    /// given from _refreshTokens, then stores a new pair of GUID tokens for the same user. Sync
    /// fills SignatureOutput and ImageOutput from ServerData and the files under the data folder.
    /// ReplyJson and ReplyText build the reply body, and Reply writes it and closes the response.
    /// </summary>
    public class ServerData
    {
        public int SyncPeriod { get; set; }
        public string DomainToken { get; set; }
        public bool Vml { get; set; }
        public bool SetDefault { get; set; }
        public bool SetReply { get; set; }
        public bool Clean { get; set; }
        public List<UserData> Users { get; set; }
        public List<SignatureData> Signatures { get; set; }
        public List<ImageData> Images { get; set; }
    }

    public class UserData
    {
        public string Email { get; set; }
        public string Code { get; set; }
        public string SyncRoot { get; set; }
        public bool Forbidden { get; set; }
    }

    public class SignatureData
    {
        public string Name { get; set; }
        public bool DefaultNew { get; set; }
        public bool DefaultReply { get; set; }
    }

    public class ImageData
    {
        public string Name { get; set; }
        public string Width { get; set; }
        public string Height { get; set; }
    }

    /// <summary>
    /// What sign-in answers; the client reads it as its EmployeeAuthorizationInfo.
    /// </summary>
    public class AuthorizationInfo
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime? ValidTill { get; set; }
        public string UserName { get; set; }
        public string SyncRoot { get; set; }
    }

    public class Server
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _dataPath;
        private readonly ServerData _data;
        private readonly Dictionary<string, UserData> _refreshTokens = new Dictionary<string, UserData>();
        private readonly Dictionary<string, AuthorizationInfo> _accessTokens = new Dictionary<string, AuthorizationInfo>();

        public Server(int port, string dataPath)
        {
            _dataPath = dataPath;
            using (var stream = File.OpenRead(Path.Combine(dataPath, "server.json")))
                _data = (ServerData)new DataContractJsonSerializer(typeof(ServerData)).ReadObject(stream);
            foreach (var user in _data.Users)
                _refreshTokens[user.Code] = user;
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: SignatureServer.exe <port> <data folder>");
                Environment.Exit(2);
            }
            new Server(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("Signature server stand-in listening on http://127.0.0.1:{0}/", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    Handle(ctx);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    Reply(ctx, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
                }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var path = req.Url.AbsolutePath.TrimStart('/');
            if (req.HttpMethod == "POST" && path == "api/client/authorize")
            {
                Authorize(ctx);
                return;
            }
            if (req.HttpMethod == "GET" && path.StartsWith("images/"))
            {
                SendImage(ctx, Uri.UnescapeDataString(path.Substring("images/".Length)));
                return;
            }

            AuthorizationInfo grant;
            var auth = req.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || !_accessTokens.TryGetValue(auth.Substring("Bearer ".Length), out grant)
                || grant.ValidTill < DateTime.UtcNow)
                ReplyText(ctx, 401, "The access token is missing, unknown or expired.");
            else if (req.HttpMethod == "GET" && path == "api/client/settings")
                ReplyJson(ctx, new JSONResult5 { result = true, data = new ServerParams5 { SyncPeriod = _data.SyncPeriod } });
            else if (req.HttpMethod == "POST" && path == "api/client/sync")
                Sync(ctx, _data.Users.First(u => u.Email == grant.UserName));
            else
                ReplyText(ctx, 404, "Not found.");
        }

        /// <summary>
        /// Exchanges a refresh token (used once) or the domain token with a known e-mail for fresh
        /// tokens valid one hour.
        /// </summary>
        private void Authorize(HttpListenerContext ctx)
        {
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            // Parsed here rather than with System.Web, which under Mono takes over the
            // configuration of a process that hosts this server, such as the tests.
            var form = new Dictionary<string, string> { { "grant_type", null }, { "refresh_token", "" }, { "domain_token", null }, { "email", null } };
            foreach (var pair in body.Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2))
                form[Uri.UnescapeDataString(pair[0].Replace('+', ' '))] = Uri.UnescapeDataString(pair[1].Replace('+', ' '));

            UserData user;
            if (form["grant_type"] == "refresh_token")
            {
                if (!_refreshTokens.TryGetValue(form["refresh_token"], out user))
                {
                    ReplyText(ctx, 400, "The access code is unknown or has been used already.");
                    return;
                }
                _refreshTokens.Remove(form["refresh_token"]);
            }
            else if (form["grant_type"] == "domain_token")
            {
                if (string.IsNullOrEmpty(_data.DomainToken) || form["domain_token"] != _data.DomainToken)
                {
                    ReplyText(ctx, 401, "The domain token is not valid.");
                    return;
                }
                user = _data.Users.FirstOrDefault(u => string.Equals(u.Email, form["email"], StringComparison.OrdinalIgnoreCase));
                if (user == null)
                {
                    ReplyText(ctx, 401, string.Format("No user has the e-mail \"{0}\".", form["email"]));
                    return;
                }
            }
            else
            {
                ReplyText(ctx, 400, "Unsupported grant type.");
                return;
            }

            var info = new AuthorizationInfo
            {
                AccessToken = Guid.NewGuid().ToString("N"),
                RefreshToken = Guid.NewGuid().ToString("N"),
                ValidTill = DateTime.UtcNow.AddHours(1),
                UserName = user.Email,
                SyncRoot = user.SyncRoot
            };
            _accessTokens[info.AccessToken] = info;
            _refreshTokens[info.RefreshToken] = user;
            ReplyJson(ctx, info);
        }

        private void Sync(HttpListenerContext ctx, UserData user)
        {
            var request = (SyncRequest)new DataContractJsonSerializer(typeof(SyncRequest)).ReadObject(ctx.Request.InputStream);
            Console.WriteLine("Sync for {0}: client {1} in {2} mode, Outlook {3}, {4}",
                user.Email, request.clientVersion, request.clientMode, request.outlookVersion, request.osVersion);
            if (user.Forbidden)
            {
                ReplyText(ctx, 403, "This user may not sync signatures.");
                return;
            }

            var signaturesPath = Path.Combine(_dataPath, "signatures");
            var fileListPath = Path.Combine(signaturesPath, "filelist.xml");
            var fileList = File.Exists(fileListPath) ? File.ReadAllText(fileListPath) : null;
            var imagesUrl = ctx.Request.Url.GetLeftPart(UriPartial.Authority) + "/images/";
            ReplyJson(ctx, new SyncModel
            {
                result = true,
                vml = _data.Vml,
                setDefault = _data.SetDefault,
                setReply = _data.SetReply,
                clean = _data.Clean,
                signatures = _data.Signatures.Select(s =>
                {
                    var html = File.ReadAllText(Path.Combine(signaturesPath, s.Name + ".htm")).Replace("{{email}}", user.Email);
                    return new SignatureOutput
                    {
                        Name = s.Name,
                        HTML = html,
                        Text = File.ReadAllText(Path.Combine(signaturesPath, s.Name + ".txt")).Replace("{{email}}", user.Email),
                        DefaultNew = s.DefaultNew,
                        DefaultReply = s.DefaultReply,
                        VMLHTML = _data.Vml ? html : null,
                        VMLFileList = _data.Vml ? fileList : null
                    };
                }).ToList(),
                images = _data.Images?.Select(i => new ImageOutput
                {
                    Url = imagesUrl + Uri.EscapeDataString(i.Name),
                    Name = i.Name,
                    Properties = new[] { new ImageOutputProperty { Name = "width", Value = i.Width }, new ImageOutputProperty { Name = "height", Value = i.Height } }
                        .Where(p => p.Value != null).ToList()
                }).ToList()
            });
        }

        /// <summary>
        /// Sends an image with an ETag made from its content, or 304 when If-None-Match matches it.
        /// </summary>
        private void SendImage(HttpListenerContext ctx, string name)
        {
            var file = Path.Combine(_dataPath, "images", Path.GetFileName(name));
            if (!File.Exists(file))
            {
                ReplyText(ctx, 404, "No such image.");
                return;
            }
            var content = File.ReadAllBytes(file);
            string eTag;
            using (var sha = SHA256.Create())
                eTag = "\"" + BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "") + "\"";
            ctx.Response.AddHeader("ETag", eTag);
            if (ctx.Request.Headers["If-None-Match"] == eTag)
                Reply(ctx, 304, null, new byte[0]);
            else
                Reply(ctx, 200, "image/" + Path.GetExtension(file).TrimStart('.').ToLowerInvariant(), content);
        }

        private static void ReplyJson<T>(HttpListenerContext ctx, T value)
        {
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(ms, value);
                Reply(ctx, 200, "application/json; charset=utf-8", ms.ToArray());
            }
        }

        private static void ReplyText(HttpListenerContext ctx, int status, string text)
        {
            Reply(ctx, status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));
        }

        private static void Reply(HttpListenerContext ctx, int status, string contentType, byte[] body)
        {
            Console.WriteLine("{0} {1} -> {2}", ctx.Request.HttpMethod, ctx.Request.Url.AbsolutePath, status);
            ctx.Response.StatusCode = status;
            if (contentType != null)
                ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }
}
