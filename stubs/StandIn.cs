// Stand-in for the two servers that the programs call: the installer's site (signed release and
// client archive) and the patcher's site (signed manifest and blobs). It is not those servers. It
// makes its own RSA key pair, computes everything that it serves from the folders it is given,
// listens on 127.0.0.1 only, and sends the programs' requests there through WebRequest prefixes.
// Main runs the given program exe inside this process with the stand-in's public key.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MelraLia.Stubs
{
    public sealed class StandIn : IDisposable
    {
        const string PortalSite = "https://game-portal.example", UpdateSite = "https://game-updates.example";
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static StandIn current;
        readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048);
        readonly HttpListener listener = new HttpListener();
        readonly string address;
        /// <summary>The body served for each request path; any other path gets 404.</summary>
        public readonly Dictionary<string, byte[]> Routes = new Dictionary<string, byte[]>();
        public string PublicKeyXml { get { return key.ToXmlString(false); } }

        public StandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            listener.Prefixes.Add(address + "/"); listener.Start();
            // A prefix stays registered for the whole process, so it follows the newest stand-in.
            current = this;
            WebRequest.RegisterPrefix(PortalSite, new Local()); WebRequest.RegisterPrefix(UpdateSite, new Local());
            new Thread(Serve) { IsBackground = true }.Start();
        }

        sealed class Local : IWebRequestCreate
        {
            public WebRequest Create(Uri uri) { return WebRequest.CreateHttp(current.address + uri.PathAndQuery); }
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch (Exception) { return; }
                byte[] body; lock (Routes) Routes.TryGetValue(c.Request.Url.AbsolutePath, out body);
                c.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) { c.Response.ContentLength64 = body.Length; c.Response.OutputStream.Write(body, 0, body.Length); }
                c.Response.Close();
            }
        }

        static string Digest(byte[] data)
        {
            using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>The envelope that both Parse methods check: base64 payload and a signature over exactly those bytes.</summary>
        byte[] Sign(object payload)
        {
            byte[] raw = Encoding.UTF8.GetBytes(Json.Serialize(payload));
            var envelope = new { payload = Convert.ToBase64String(raw), signature = Convert.ToBase64String(key.SignData(raw, CryptoConfig.MapNameToOID("SHA256"))) };
            return Encoding.UTF8.GetBytes(Json.Serialize(envelope));
        }

        /// <summary>Serves the folder zipped, and the signed release that describes that zip.</summary>
        public void ServeClient(string folder)
        {
            string zip = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N") + ".zip");
            ZipFile.CreateFromDirectory(folder, zip);
            long expanded; using (var z = ZipFile.OpenRead(zip)) expanded = z.Entries.Sum(e => e.Length);
            byte[] data = File.ReadAllBytes(zip); File.Delete(zip);
            var release = new { schema = 1, channel = "BRAVANIX_FULL_CLIENT_V1", size = data.LongLength, expanded_size = expanded, sha256 = Digest(data), url = PortalSite + "/downloads/client.zip" };
            lock (Routes) { Routes["/downloads/client.zip"] = data; Routes["/downloads/client-release.json"] = Sign(release); }
        }

        /// <summary>Serves each file of the folder as a blob, and the signed manifest that lists them. An empty folder is a paused release.</summary>
        public void ServeUpdate(string folder)
        {
            folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            var files = new List<object>(); var blobs = new Dictionary<string, byte[]>();
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                byte[] data = File.ReadAllBytes(file); string sha = Digest(data);
                blobs["/patcher/data/blobs/" + sha + ".bin"] = data;
                files.Add(new { path = file.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/'), sha256 = sha, size = data.LongLength });
            }
            // The version names the content: it changes whenever a file of the folder does.
            string version = Digest(Encoding.UTF8.GetBytes(Json.Serialize(files))).Substring(0, 12);
            var manifest = new { schema = 1, channel = "MELRALIA_V1", version, label = Path.GetFileName(folder) + " " + version, updates_paused = files.Count == 0, files };
            lock (Routes) { foreach (var blob in blobs) Routes[blob.Key] = blob.Value; Routes["/patcher/manifest.php"] = Sign(manifest); }
        }

        public void Dispose() { listener.Close(); key.Dispose(); }

        static int Main(string[] args)
        {
            if (args.Length != 3 || (args[0] != "install" && args[0] != "update"))
            {
                Console.Error.WriteLine("StandIn.exe install <client-folder> <installer.exe>\nStandIn.exe update <update-folder> <patcher.exe>");
                return 2;
            }
            string exe = Path.GetFullPath(args[2]);
            using (var standIn = new StandIn())
            {
                if (args[0] == "install") standIn.ServeClient(args[1]); else standIn.ServeUpdate(args[1]);
                Assembly program = Assembly.LoadFrom(exe);
                program.GetType("MelraLia.PublicKey").GetField("Xml").SetValue(null, standIn.PublicKeyXml);
                if (args[0] == "update") program.GetType("MelraLia.Engine").GetField("Root").SetValue(null, Path.GetDirectoryName(exe));
                // Both programs start from a parameterless Main.
                var main = new Thread(() => program.EntryPoint.Invoke(null, null));
                main.SetApartmentState(ApartmentState.STA); main.Start(); main.Join();
            }
            return 0;
        }
    }
}
