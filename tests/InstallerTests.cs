/*
 * Tests InstallerCore.Install against a client folder served through standIn. A full install
 * copies every file, while a corrupted archive, an altered signed release, an incomplete client or
 * an existing destination each raise IOException. Each test gets fresh folders from Folder.With.
 * The constructor sets PublicKey.Xml to standIn.PublicKeyXml before any test runs.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using MelraLia.Stubs;
using Xunit;

namespace MelraLia.Tests
{
    public class InstallerTests : IDisposable
    {
        readonly StandIn standIn = new StandIn();
        /// <summary>
        /// Folder.With takes name and content pairs: here BRAVANIX.exe holds "patcher", Client.exe
        /// holds "client" and pack/root holds "pack".
        /// </summary>
        readonly string client = Folder.With("BRAVANIX.exe", "patcher", "Client.exe", "client", "pack/root", "pack");
        /// <summary>
        /// destination is a child that doesn't exist yet inside an empty folder, so Refusal can
        /// check that the folder stays empty.
        /// </summary>
        readonly string destination = Path.Combine(Folder.With(), "BRAVANIX");

        public InstallerTests() { PublicKey.Xml = standIn.PublicKeyXml; }
        public void Dispose() { standIn.Dispose(); }

        [Fact]
        public void WindowOpensWithIconAndEmblem()
        {
            Ui.Run(() =>
            {
                using (var window = new InstallerWindow())
                {
                    window.Show();
                    Assert.NotNull(window.Icon);
                    var emblem = Assert.IsType<PictureBox>(window.Controls[0].Controls[0].Controls[0]);
                    Assert.NotNull(emblem.Image);
                    Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BRAVANIX"), window.Controls[0].Controls[3].Controls[0].Text);
                }
            });
        }

        [Fact]
        public void InstallsTheServedClient()
        {
            standIn.ServeClient(client);
            int last = -1;
            InstallerCore.Install(destination, (message, value) => last = value);
            // last keeps only the final reported value, which must be exactly 100.
            Assert.Equal(100, last);
            foreach (string file in new[] { "BRAVANIX.exe", "Client.exe", "pack/root" })
                Assert.Equal(File.ReadAllText(Path.Combine(client, file)), File.ReadAllText(Path.Combine(destination, file)));
        }

        [Fact]
        public void RefusalsLeaveTheDestinationAbsent()
        {
            standIn.ServeClient(client);
            byte[] zip = standIn.Routes["/downloads/client.zip"];
            // Flipping one bit in the middle of the archive must fail the SHA-256 check; the
            // second flip restores the archive for the next case.
            zip[zip.Length / 2] ^= 1;
            Assert.Contains("SHA-256", Refusal());
            zip[zip.Length / 2] ^= 1;

            var json = new JavaScriptSerializer();
            var envelope = json.Deserialize<Envelope>(Encoding.UTF8.GetString(standIn.Routes["/downloads/client-release.json"]));
            // Rewriting "size": as "size":1 inside the payload turns a size of 6 into 16, and
            // without re-signing the release must be refused on its signature.
            envelope.payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(envelope.payload)).Replace("\"size\":", "\"size\":1")));
            standIn.Routes["/downloads/client-release.json"] = Encoding.UTF8.GetBytes(json.Serialize(envelope));
            Assert.Contains("Semnatura", Refusal());

            File.Delete(Path.Combine(client, "pack/root"));
            standIn.ServeClient(client);
            // With pack/root deleted and the client served again, the release lacks a file and is
            // refused with exactly this message.
            Assert.Equal("Client incomplet.", Refusal());

            Directory.CreateDirectory(destination);
            // An existing destination, even an empty one, is refused and left as it was.
            Assert.Contains("nu va fi suprascris", Assert.Throws<IOException>(() => InstallerCore.Install(destination, (m, v) => { })).Message);
            Assert.Empty(Directory.GetFileSystemEntries(destination));
        }

        string Refusal()
        {
            var e = Assert.Throws<IOException>(() => InstallerCore.Install(destination, (m, v) => { }));
            // Neither the destination nor the work folder beside it is left behind.
            Assert.Empty(Directory.GetFileSystemEntries(Path.GetDirectoryName(destination)));
            return e.Message;
        }
    }
}
