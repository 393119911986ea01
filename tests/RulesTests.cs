/*
 * Tests the path, ownership and release rules used by Engine and InstallerCore. Engine.Safe and
 * InstallerCore.SafeEntry map relative forward-slash names under a root and throw IOException for
 * parent, rooted, backslash, drive-relative, empty, or dot- or space-ending names. Engine.Safe
 * also refuses device names. Engine.Managed decides which paths count as client files, and
 * Engine.Validate rejects malformed releases.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MelraLia.Tests
{
    public class RulesTests
    {
        [Fact]
        public void UnsafeNamesAreRefused()
        {
            Engine.Root = Folder.With();
            // Windows strips trailing dots and spaces and treats nul and COM1 as devices even with
            // an extension, so all of these are refused.
            foreach (string name in new[] { "../x.dll", "/x.dll", "lib\\x.dll", "pack/x.", "pack/x ", "pack/nul.txt", "pack/COM1" })
                Assert.Throws<IOException>(() => Engine.Safe(name));
            Assert.Equal(Path.Combine(Engine.Root, "pack", "root"), Engine.Safe("pack/root"));
            foreach (string name in new[] { "../x", "/x", "a\\b", "a/b.", "a/b ", "c:x", "" })
                Assert.Throws<IOException>(() => InstallerCore.SafeEntry(Engine.Root, name));
            Assert.Equal(Path.Combine(Engine.Root, "pack", "root"), InstallerCore.SafeEntry(Engine.Root, "pack/root"));
        }

        [Fact]
        public void ManagedCoversTheClientFilesOnly()
        {
            foreach (string path in new[] { "Client.exe", "locale.cfg", "x_y.dll", "pack/root", "locales/ro.txt" }) Assert.True(Engine.Managed(path), path);
            // BRAVANIX.exe, scripts, config files and files outside the client's folders are not
            // managed.
            foreach (string path in new[] { "BRAVANIX.exe", "other.exe", "pack/a.bat", "lib/web.config", "other/x.dll" }) Assert.False(Engine.Managed(path), path);
        }

        [Fact]
        public void ValidateRefusesBadReleases()
        {
            Engine.Root = Folder.With();
            string a = new string('a', 64), b = new string('b', 64);
            Release Release(params Entry[] files) => new Release { schema = 1, channel = Engine.Channel, version = "1", files = new List<Entry>(files) };
            Entry File(string path, string hash, long size) => new Entry { path = path, sha256 = hash, size = size };
            Engine.Validate(Release(File("Client.exe", a, 1), File("pack/root", b, 2)));
            var wrongChannel = Release(File("Client.exe", a, 1)); wrongChannel.channel = "OTHER";
            var pausedWithFiles = Release(File("Client.exe", a, 1)); pausedWithFiles.updates_paused = true;
            // The refused cases are a wrong channel, a paused release that still lists files, no
            // files, an unmanaged path, pack/a used as both a file and a folder, and two files
            // sharing a hash.
            foreach (var release in new[] { wrongChannel, pausedWithFiles, Release(),
                Release(File("BRAVANIX.exe", a, 1)), Release(File("pack/a", a, 1), File("pack/a/b", b, 2)), Release(File("Client.exe", a, 1), File("pack/root", a, 2)) })
                Assert.Throws<IOException>(() => Engine.Validate(release));
        }
    }
}
