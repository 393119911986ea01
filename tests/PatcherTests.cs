/*
 * Tests Engine.Update, Engine.Install and Engine.Recover against a client folder at Engine.Root.
 * Update reports status through its callback, and Run keeps only the last message, which ends with
 * the count of downloaded files. Each test starts from a root holding BRAVANIX.exe, Client.exe
 * with "client 1" and pack/root. PublicKey.Xml is set to standIn's key. Engine.Work holds the
 * .part files, the journal, the backups and last-release.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using MelraLia.Stubs;
using Xunit;

namespace MelraLia.Tests
{
    public class PatcherTests : IDisposable
    {
        readonly StandIn standIn = new StandIn();
        /// <summary>
        /// Compared with the root, this update changes Client.exe, keeps pack/root identical and
        /// adds locale.cfg.
        /// </summary>
        readonly string update = Folder.With("Client.exe", "client 2", "pack/root", "pack", "locale.cfg", "ro");

        public PatcherTests()
        {
            PublicKey.Xml = standIn.PublicKeyXml;
            Engine.Root = Folder.With("BRAVANIX.exe", "patcher", "Client.exe", "client 1", "pack/root", "pack");
        }
        public void Dispose() { standIn.Dispose(); }

        string Run()
        {
            string last = null;
            Engine.Update((message, value) => last = message);
            return last;
        }

        [Fact]
        public void UpdateBringsEveryFileToTheManifest()
        {
            standIn.ServeUpdate(update);
            // Client.exe and locale.cfg differ and pack/root already matches, so 2 files are
            // downloaded.
            Assert.EndsWith(" · 2 fisiere descarcate.", Run());
            foreach (string file in new[] { "Client.exe", "pack/root", "locale.cfg" })
                Assert.Equal(File.ReadAllText(Path.Combine(update, file)), File.ReadAllText(Path.Combine(Engine.Root, file)));
            Assert.True(File.Exists(Path.Combine(Engine.Work, "last-release.json")));
            // No .part file is left in Engine.Work after a successful install.
            Assert.Empty(Directory.GetFiles(Engine.Work, "*.part"));
            // A second run finds every file matching the manifest, so 0 files are downloaded.
            Assert.EndsWith(" · 0 fisiere descarcate.", Run());
        }

        [Fact]
        public void RefusalsTouchNoClientFile()
        {
            string root = Engine.Root;
            // Serving an empty folder yields no active updates, and the root is left as it was.
            standIn.ServeUpdate(Folder.With());
            Assert.Equal("Fara actualizari active. Fisierele clientului raman neatinse.", Run());
            standIn.ServeUpdate(update);
            var json = new JavaScriptSerializer();
            var envelope = json.Deserialize<Envelope>(Encoding.UTF8.GetString(standIn.Routes["/patcher/manifest.php"]));
            // With the signature replaced, the release must be refused before any client file
            // changes, as the two asserts below check.
            envelope.signature = Convert.ToBase64String(new byte[256]);
            standIn.Routes["/patcher/manifest.php"] = Encoding.UTF8.GetBytes(json.Serialize(envelope));
            Assert.Contains("Semnatura", Assert.Throws<IOException>(() => Run()).Message);
            Assert.Equal("client 1", File.ReadAllText(Path.Combine(root, "Client.exe")));
            Assert.False(File.Exists(Path.Combine(root, "locale.cfg")));

            // A root without BRAVANIX.exe is refused with a message starting "Porneste
            // BRAVANIX.exe".
            Engine.Root = Folder.With("Client.exe", "client 1");
            Assert.StartsWith("Porneste BRAVANIX.exe", Assert.Throws<IOException>(() => Run()).Message);
        }

        [Fact]
        public void InterruptedInstallIsRolledBack()
        {
            // A journal left by a crash: Client.exe was backed up and replaced, locale.cfg was new.
            string backup = Path.Combine(Engine.Work, "backup", "0123456789abcdef0123456789abcdef");
            Directory.CreateDirectory(backup);
            File.Move(Path.Combine(Engine.Root, "Client.exe"), Path.Combine(backup, "Client.exe"));
            File.WriteAllText(Path.Combine(Engine.Root, "Client.exe"), "half");
            File.WriteAllText(Path.Combine(Engine.Root, "locale.cfg"), "new");
            // The steps are listed in install order. original true means a backup of the file is
            // in the backup folder and recovery restores it. original false means the file was new
            // and recovery deletes it.
            File.WriteAllText(Path.Combine(Engine.Work, "journal.json"), "{\"backup\":\"0123456789abcdef0123456789abcdef\",\"steps\":[{\"path\":\"Client.exe\",\"original\":true},{\"path\":\"locale.cfg\",\"original\":false}]}");
            Engine.Recover();
            Assert.Equal("client 1", File.ReadAllText(Path.Combine(Engine.Root, "Client.exe")));
            Assert.False(File.Exists(Path.Combine(Engine.Root, "locale.cfg")));
            Assert.False(File.Exists(Path.Combine(Engine.Work, "journal.json")));

            // A failing step rolls back the steps before it: the second part is missing.
            File.WriteAllText(Path.Combine(Engine.Work, Engine.Digest(Encoding.UTF8.GetBytes("client 2")) + ".part"), "client 2");
            var changed = new List<Entry> {
                new Entry { path = "Client.exe", sha256 = Engine.Digest(Encoding.UTF8.GetBytes("client 2")), size = 8 },
                new Entry { path = "locale.cfg", sha256 = Engine.Digest(Encoding.UTF8.GetBytes("ro")), size = 2 } };
            Assert.Throws<IOException>(() => Engine.Install(changed));
            Assert.Equal("client 1", File.ReadAllText(Path.Combine(Engine.Root, "Client.exe")));
            Assert.False(File.Exists(Path.Combine(Engine.Work, "journal.json")));
        }
    }
}
