/*
 * Downloads a signed release manifest, checks it, then fetches, verifies and unpacks a client ZIP
 * into a folder that must not exist yet, all driven from a small Windows Forms window. Install
 * runs the sequence: Fetch gets the manifest, Parse verifies its RSA signature and fields, Fetch
 * streams the archive into a temporary work folder beside the destination, Hash compares its
 * SHA-256, and SafeEntry resolves each ZIP entry path before anything is written. Files are staged
 * in the work folder and moved into the destination only after the required files are present, and
 * the work folder is deleted whatever the outcome. InstallerWindow runs Install on a worker thread
 * and sends progress text and percentages back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MelraLia
{
    /// <summary>
    /// Property names match the lowercase keys of the signed JSON payload that JavaScriptSerializer
    /// maps onto them; Parse checks each one before returning the object.
    /// </summary>
    public sealed class ArchiveRelease { public int schema { get; set; } public string channel { get; set; } public long size { get; set; } public long expanded_size { get; set; } public string sha256 { get; set; } public string url { get; set; } }

    public static class InstallerCore
    {
        public const string Site = "https://game-portal.example";
        /// <summary>
        /// Shared serializer; MaxJsonLength also bounds how many characters Install reads from the
        /// manifest response.
        /// </summary>
        static JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };

        /// <summary>
        /// Throws IOException unless the envelope signature verifies and every release field is in
        /// range, so a returned release has already passed all checks below.
        /// </summary>
        public static ArchiveRelease Parse(string body)
        {
            var envelope = json.Deserialize<Envelope>(body);
            // The signature covers the exact decoded payload bytes, so those bytes are verified
            // first and only then decoded as UTF-8 and parsed as JSON.
            var raw = Convert.FromBase64String(envelope.payload);
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PublicKey.Xml);
                // VerifyData hashes raw with SHA-256 and checks the result against the decoded
                // signature using the loaded public key; a mismatch stops before any release field
                // is read.
                if (!rsa.VerifyData(raw, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(envelope.signature)))
                    throw new IOException("Semnatura arhivei nu este valida.");
            }
            var release = json.Deserialize<ArchiveRelease>(Encoding.UTF8.GetString(raw));
            // Limits: archive up to 8 GiB (the 8L keeps the product in long), unpacked data up to
            // 16 GiB, hash exactly 64 lowercase hex characters, and a URL that is absolute https
            // on the expected host and port 443, under /downloads/, with no user info or fragment.
            // A null sha256 becomes an empty string and fails the regex.
            if (release.schema != 1 || release.channel != "BRAVANIX_FULL_CLIENT_V1" || release.size <= 0 ||
                release.size > 8L * 1024 * 1024 * 1024 || release.expanded_size <= 0 || release.expanded_size > 16L * 1024 * 1024 * 1024 ||
                !Regex.IsMatch(release.sha256 ?? "", "\\A[a-f0-9]{64}\\z") || !Uri.TryCreate(release.url, UriKind.Absolute, out var u) ||
                u.Scheme != "https" || u.Host != "game-portal.example" || u.Port != 443 || !u.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal) ||
                u.UserInfo != "" || u.Fragment != "")
                throw new IOException("Pachet de instalare invalid.");
            return release;
        }

        /// <summary>
        /// Redirects are not followed, so a 3xx reply comes back as the response and is refused by
        /// the status check. On success the caller owns and must dispose the returned response.
        /// </summary>
        static HttpWebResponse Fetch(string url)
        {
            var r = (HttpWebRequest)WebRequest.Create(url);
            r.AllowAutoRedirect = false; r.Timeout = 30000; r.ReadWriteTimeout = 30000; r.UserAgent = "BRAVANIX-Installer/1";
            var response = (HttpWebResponse)r.GetResponse();
            if (response.StatusCode != HttpStatusCode.OK) { response.Dispose(); throw new IOException("Serverul nu a oferit fisierul solicitat."); }
            return response;
        }

        /// <summary>
        /// Produces lowercase hex without dashes, the same form the manifest regex demands, so
        /// Install can compare hashes with plain string equality.
        /// </summary>
        public static string Hash(string p)
        {
            using (var f = File.OpenRead(p)) using (var h = SHA256.Create())
                return BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Refuses backslashes, a leading slash, colons, "." and ".." segments, and segments ending
        /// in a dot or space, which Windows would trim. Example: root C:\x\client and name a/b.txt
        /// give C:\x\client\a\b.txt.
        /// </summary>
        public static string SafeEntry(string root, string name)
        {
            if (string.IsNullOrEmpty(name) || name.Contains("\\") || name.StartsWith("/") || name.Contains(":"))
                throw new IOException("Cale ZIP nepermisa.");
            foreach (var segment in name.Split('/'))
                if (segment == ".." || segment == "." || segment.EndsWith(".") || segment.EndsWith(" "))
                    throw new IOException("Cale ZIP nepermisa.");
            var full = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator added to root stops a sibling such as C:\x\client2 from
            // passing the prefix test; the comparison ignores case.
            if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Arhiva depaseste folderul de instalare.");
            return full;
        }

        /// <summary>
        /// The parent of destination is created if needed and also holds the work folder, so the
        /// final Directory.Move stays on one volume.
        /// </summary>
        public static void Install(string destination, Action<string, int> progress)
        {
            destination = Path.GetFullPath(destination);
            if (File.Exists(destination) || Directory.Exists(destination))
                throw new IOException("Alege un folder BRAVANIX nou, care nu exista deja. Clientul existent nu va fi suprascris.");
            var parent = Path.GetDirectoryName(destination);
            // A drive root such as C:\ has no parent and is refused.
            if (string.IsNullOrEmpty(parent))
                throw new IOException("Destinatie nepermisa.");
            Directory.CreateDirectory(parent);

            progress("Verific pachetul oficial...", 0);
            ArchiveRelease release;
            using (var r = Fetch(Site + "/downloads/client-release.json"))
            using (var reader = new StreamReader(r.GetResponseStream()))
            {
                // Reads one char past MaxJsonLength so an oversized body can be detected. The
                // limit counts chars, not bytes.
                var body = new char[json.MaxJsonLength + 1]; int read = reader.ReadBlock(body, 0, body.Length);
                if (read > json.MaxJsonLength) throw new IOException("Manifest prea mare.");
                release = Parse(new string(body, 0, read));
            }

            // A random folder name keeps separate runs from colliding.
            var work = Path.Combine(parent, ".bravanix-install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            var archive = Path.Combine(work, "client.zip");
            var staged = Path.Combine(work, "client");
            try
            {
                progress("Descarc clientul BRAVANIX...", 2);
                using (var r = Fetch(release.url)) using (var input = r.GetResponseStream())
                using (var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Bytes are counted as they arrive, so a body longer than the manifest size
                    // stops mid-stream. The percentage runs from 2 to 70: with size 100 MB and 50
                    // MB received, 2 + 68 * 50 / 100 = 36.
                    byte[] buffer = new byte[256 * 1024]; int got; long total = 0;
                    while ((got = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        total += got;
                        if (total > release.size) throw new IOException("Dimensiune de descarcare nepermisa.");
                        output.Write(buffer, 0, got);
                        progress("Descarc: " + total / 1048576 + " / " + release.size / 1048576 + " MB", (int)(2 + (68 * total / release.size)));
                    }
                    // Flush(true) pushes the data to disk before the hash pass reopens the file.
                    output.Flush(true);
                    // A short body is refused here, before any hashing.
                    if (total != release.size) throw new IOException("Descarcare incompleta. Reincearca instalarea.");
                }
                progress("Verific integritatea arhivei...", 72);
                if (Hash(archive) != release.sha256) throw new IOException("SHA-256 diferit. Arhiva nu va fi instalata.");
                Directory.CreateDirectory(staged);
                using (var zip = new ZipArchive(File.OpenRead(archive), ZipArchiveMode.Read))
                {
                    // A first pass checks the whole archive before any file is written: each entry
                    // path, duplicate targets compared without case (a.txt and A.TXT count as
                    // one), and the running sum of declared uncompressed lengths, which checked
                    // turns into an OverflowException instead of wrapping.
                    long expanded = 0; var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var entry in zip.Entries)
                    {
                        var full = SafeEntry(staged, entry.FullName);
                        if (!seen.Add(full)) throw new IOException("Fisier duplicat in arhiva.");
                        checked { expanded += entry.Length; }
                        if (expanded > release.expanded_size) throw new IOException("Dimensiune ZIP nepermisa.");
                    }
                    // The total must equal the manifest value exactly, not merely stay below it.
                    if (expanded != release.expanded_size) throw new IOException("Arhiva nu corespunde manifestului.");
                    int done = 0;
                    // The second pass writes files; SafeEntry is run again instead of storing its
                    // earlier results. Names ending in / are directory entries.
                    foreach (var entry in zip.Entries)
                    {
                        var full = SafeEntry(staged, entry.FullName);
                        if (entry.FullName.EndsWith("/")) { Directory.CreateDirectory(full); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(full));
                        // FileMode.CreateNew makes a second write to an existing path throw
                        // instead of overwriting it.
                        using (var src = entry.Open()) using (var dst = new FileStream(full, FileMode.CreateNew, FileAccess.Write, FileShare.None)) src.CopyTo(dst);
                        // The percentage runs from 75 to 99 by entry count, and Math.Max keeps an
                        // empty archive from dividing by zero. With 48 entries, the 24th gives 75
                        // + 24 * 24 / 48 = 87.
                        progress("Instalez fisierele...", 75 + (24 * ++done / Math.Max(1, zip.Entries.Count)));
                    }
                }
                // The required files are checked in staging, so the destination is created only
                // with them present.
                if (!File.Exists(Path.Combine(staged, "BRAVANIX.exe")) || !File.Exists(Path.Combine(staged, "Client.exe")) || !File.Exists(Path.Combine(staged, "pack", "root")))
                    throw new IOException("Client incomplet.");
                // The move is the last step; finally then deletes only the work folder with the
                // downloaded archive.
                Directory.Move(staged, destination);
                progress("Instalare terminata. Porneste BRAVANIX.exe din folderul ales.", 100);
            }
            finally { try { Directory.Delete(work, true); } catch { } }
        }
    }

    public class InstallerWindow : Form
    {
        /// <summary>
        /// busy blocks a second install click and any close of the form while Install runs.
        /// </summary>
        TextBox path; Button browse, install; Label state; ProgressBar bar; bool busy;
        public InstallerWindow()
        {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 10F); Text = "BRAVANIX · Instalare client";
            ClientSize = new Size(640, 405); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(7, 20, 31); ForeColor = Color.FromArgb(211, 231, 241);
            Icon = new Icon(typeof(InstallerWindow).Assembly.GetManifestResourceStream("BRAVANIX.icon"));
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(26), ColumnCount = 1, RowCount = 7, BackColor = BackColor };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Absolute heights for the seven rows, in order: brand, tagline, caption, path row,
            // status, progress bar, buttons.
            foreach (int h in new[] { 73, 30, 43, 49, 57, 17, 54 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            Controls.Add(root);
            var brand = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
            brand.Controls.Add(new PictureBox { Image = Image.FromStream(typeof(InstallerWindow).Assembly.GetManifestResourceStream("BRAVANIX.emblem")), Size = new Size(62, 62), SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0, 0, 16, 0) });
            brand.Controls.Add(new Label { Text = "BRAVANIX METIN2", AutoSize = true, Font = new Font("Segoe UI", 22, FontStyle.Bold), ForeColor = Color.FromArgb(134, 215, 237), Margin = new Padding(0, 6, 0, 0) });
            root.Controls.Add(brand, 0, 0);
            root.Controls.Add(new Label { Text = "Instalează. Actualizează. Intră în regat.", AutoSize = true, Dock = DockStyle.Fill, Margin = Padding.Empty, ForeColor = Color.FromArgb(170, 192, 205) }, 0, 1);
            root.Controls.Add(new Label { Text = "LOCUL INSTALĂRII", AutoSize = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft, Margin = new Padding(0, 0, 0, 9), ForeColor = Color.FromArgb(215, 187, 125), Font = new Font("Segoe UI", 9F, FontStyle.Bold) }, 0, 2);
            var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty }; row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
            path = new TextBox { Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BRAVANIX"), Dock = DockStyle.Fill, BackColor = Color.FromArgb(15, 36, 49), ForeColor = Color.FromArgb(229, 239, 245), BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 4, 12, 0) };
            row.Controls.Add(path, 0, 0);
            browse = StyledButton("Alege…", false); browse.Dock = DockStyle.Top; browse.Height = 33; browse.Margin = Padding.Empty;
            browse.Click += delegate
            {
                // The dialog chooses a parent folder, and "BRAVANIX" is appended to it.
                using (var f = new FolderBrowserDialog { Description = "Alege folderul părinte. În el se va crea un folder BRAVANIX nou.", SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) })
                    if (f.ShowDialog() == DialogResult.OK) path.Text = Path.Combine(f.SelectedPath, "BRAVANIX");
            };
            row.Controls.Add(browse, 1, 0);
            root.Controls.Add(row, 0, 3);
            state = new Label { Text = "Clientul se descarcă și este verificat automat.\nDestinația implicită este Desktop\\BRAVANIX.", Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, 3, 0, 0), ForeColor = Color.FromArgb(184, 208, 222) };
            root.Controls.Add(state, 0, 4);
            bar = new ProgressBar { Dock = DockStyle.Top, Height = 10, Margin = Padding.Empty, Style = ProgressBarStyle.Continuous };
            root.Controls.Add(bar, 0, 5);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = Padding.Empty };
            install = StyledButton("Instalează BRAVANIX", true); install.Size = new Size(210, 40); install.Margin = new Padding(0, 10, 0, 0);
            actions.Controls.Add(install); root.Controls.Add(actions, 0, 6);
            install.Click += async delegate
            {
                if (busy) return; busy = true;
                install.Enabled = browse.Enabled = path.Enabled = false; install.Text = "Se instalează…";
                // The path is read once on the UI thread, before the worker starts.
                string dest = path.Text;
                try
                {
                    // Install runs on a pool thread; each progress report is posted with
                    // BeginInvoke so the label and bar change on the UI thread, with the value
                    // clamped to the bar's 0 to 100 range and skipped once the form is disposed.
                    await Task.Run(() => InstallerCore.Install(dest, (message, value) =>
                    {
                        if (!IsDisposed) BeginInvoke(new Action(() => { state.Text = message; bar.Value = Math.Max(0, Math.Min(100, value)); }));
                    }));
                    MessageBox.Show(this, "Clientul este instalat. Pornesc verificarea actualizărilor din:\n" + dest, "BRAVANIX");
                    // The client is installed by now, so a failed start is reported apart from the install.
                    try { Process.Start(new ProcessStartInfo { WorkingDirectory = dest, FileName = Path.Combine(dest, "BRAVANIX.exe"), UseShellExecute = true }); }
                    catch (Exception ex) { MessageBox.Show(this, "Clientul este instalat, dar BRAVANIX.exe nu a pornit: " + ex.Message + "\nPornește-l din:\n" + dest, "BRAVANIX"); }
                    // busy is cleared before Close, since FormClosing would otherwise cancel the
                    // close.
                    busy = false; Close();
                }
                catch (Exception ex)
                {
                    state.Text = "Instalarea s-a oprit.";
                    // Install writes into the destination only in its final move, so an error
                    // reported here comes before the folder is created.
                    MessageBox.Show(this, ex.Message + "\nClientul existent nu a fost modificat.", "BRAVANIX · Instalare");
                }
                finally { busy = false; install.Enabled = browse.Enabled = path.Enabled = true; install.Text = "Instalează BRAVANIX"; }
            };
            // Cancels every close request while busy is set, including the title-bar button.
            FormClosing += (sender, e) => { if (busy) { e.Cancel = true; MessageBox.Show(this, "Așteaptă terminarea descărcării și verificării.", "BRAVANIX"); } };
        }
        /// <summary>
        /// gold selects a gold background with dark text for the main action, otherwise a dark blue
        /// background with light text.
        /// </summary>
        static Button StyledButton(string text, bool gold)
        {
            return new Button
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                BackColor = gold ? Color.FromArgb(215, 187, 125) : Color.FromArgb(25, 55, 72),
                ForeColor = gold ? Color.FromArgb(12, 27, 37) : Color.FromArgb(220, 235, 244),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderColor = Color.FromArgb(73, 113, 137) }
            };
        }
    }

    static class BootstrapProgram
    {
        [STAThread] static void Main()
        {
            // TLS 1.2 is set before the window opens, because both Fetch calls go over HTTPS.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new InstallerWindow());
        }
    }
}
