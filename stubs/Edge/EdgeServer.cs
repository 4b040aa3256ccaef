// Stand-in for the lab edge HTTP server and the production portal (not the real servers).
// Listens on 127.0.0.1 only, on a free port:
//   GET  /__host/<host>/<path>             file <root>/<host>/<path> (Range honoured)
//   GET  /<path> (the HTTPS port)           file <root>/<request host>/<path>, as the portal
//   POST /__host/<host>/lab/identity       form account+password checked against <root>/accounts.txt
//                                          ("account password" per line): the identity JSON, or {"errno":1}
//   POST /__host/<host>/lab/oauth/mint     form provider, aud, sub, email, nonce: {"idToken": unsigned JWT}
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;

namespace Edge
{
    public sealed class EdgeServer : IDisposable
    {
        readonly WebApplication m_App;
        public readonly string root;
        public int port { get; private set; }
        public int httpsPort { get; private set; }
        /// <summary>Request lines seen ("METHOD path Range User-Agent"), for tests.</summary>
        public readonly List<string> seen = new List<string>();

        EdgeServer(string root, X509Certificate2 cert)
        {
            this.root = Path.GetFullPath(root);
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(IPAddress.Loopback, 0);
                if (cert != null) k.Listen(IPAddress.Loopback, 0, o => o.UseHttps(cert));
            });
            m_App = builder.Build();
            m_App.Use(async (ctx, next) =>
            {
                lock (seen) seen.Add(ctx.Request.Method + " " + ctx.Request.Path + " " + ctx.Request.Headers.Range + " " + ctx.Request.Headers.UserAgent);
                await next();
            });
            m_App.MapGet("/__host/{host}/{**path}", (string host, string path) => Serve(host, path));
            m_App.MapPost("/__host/{host}/lab/identity", (HttpRequest req) => Identity(req));
            m_App.MapPost("/__host/{host}/lab/oauth/mint", (HttpRequest req) => Mint(req));
            m_App.MapGet("/{**path}", (HttpContext ctx, string path) => Serve(ctx.Request.Host.Host, path));
        }

        public static EdgeServer Start(string root, X509Certificate2 httpsCert = null)
        {
            var edge = new EdgeServer(root, httpsCert);
            edge.m_App.StartAsync().GetAwaiter().GetResult();
            var ports = new List<int>();
            foreach (string url in edge.m_App.Urls) ports.Add(new Uri(url.Replace("[::]", "127.0.0.1")).Port);
            edge.port = ports[0];
            if (ports.Count > 1) edge.httpsPort = ports[1];
            return edge;
        }

        IResult Serve(string host, string path)
        {
            string file = Path.GetFullPath(Path.Combine(root, host.ToLowerInvariant(), path ?? ""));
            if (!file.StartsWith(root, StringComparison.Ordinal) || !File.Exists(file)) return Results.NotFound();
            return Results.File(file, "application/octet-stream", enableRangeProcessing: true);
        }

        async Task<IResult> Identity(HttpRequest req)
        {
            var form = await req.ReadFormAsync();
            string account = form["account"], password = form["password"];
            string accounts = Path.Combine(root, "accounts.txt");
            bool ok = false;
            if (File.Exists(accounts))
                foreach (string line in File.ReadAllLines(accounts))
                {
                    string[] f = line.Trim().Split(' ', 2);
                    if (f.Length == 2 && f[0] == account && f[1] == password) ok = true;
                }
            if (!ok) return Results.Text("{\"errno\":1,\"msg\":\"bad account or password\"}", "application/json");
            string uid = (BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(account)), 0) % 100000000).ToString();
            var identity = new Dictionary<string, object>
            {
                ["userId"] = uid,
                ["name"] = account,
                ["token"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account + ":" + password))).ToLowerInvariant(),
                ["time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
                ["pid"] = "lab",
                ["gid"] = "1",
                ["opName"] = "lab",
                ["ext"] = "",
            };
            return Results.Text(JsonSerializer.Serialize(identity), "application/json");
        }

        static async Task<IResult> Mint(HttpRequest req)
        {
            var form = await req.ReadFormAsync();
            var claims = new Dictionary<string, object>
            {
                ["iss"] = "lab-idp-" + (string)form["provider"],
                ["aud"] = (string)form["aud"],
                ["sub"] = (string)form["sub"],
                ["email"] = (string)form["email"],
                ["nonce"] = (string)form["nonce"],
                ["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            };
            string token = B64("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + B64(JsonSerializer.Serialize(claims)) + ".";
            return Results.Text(JsonSerializer.Serialize(new Dictionary<string, string> { ["idToken"] = token }), "application/json");
        }

        static string B64(string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>A self-signed certificate for 127.0.0.1 and localhost, made for the run.</summary>
        public static X509Certificate2 MakeCertificate()
        {
            using (var key = RSA.Create(2048))
            {
                var req = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var san = new SubjectAlternativeNameBuilder();
                san.AddIpAddress(IPAddress.Loopback);
                san.AddDnsName("localhost");
                req.CertificateExtensions.Add(san.Build());
                req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
                return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
            }
        }

        public void Dispose()
        {
            m_App.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)m_App).Dispose();
        }
    }

    public static class Program
    {
        // Edge <root> [--https <cert.pem to write>]: serves until Enter or end of input.
        public static void Main(string[] args)
        {
            X509Certificate2 cert = null;
            if (args.Length >= 3 && args[1] == "--https")
            {
                cert = EdgeServer.MakeCertificate();
                File.WriteAllText(args[2], cert.ExportCertificatePem());
            }
            using (var edge = EdgeServer.Start(args[0], cert))
            {
                Console.WriteLine("edge listening on http://127.0.0.1:" + edge.port
                    + (cert != null ? " and https://127.0.0.1:" + edge.httpsPort + " (certificate in " + args[2] + ")" : ""));
                Console.ReadLine();
            }
        }
    }
}
