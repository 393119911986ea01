/*
 * Downloads and installs client updates described by a signed manifest. Update drives a run: it
 * checks the client folder and running processes, fetches the manifest, and verifies its signature
 * and contents through Parse and Validate. It then hashes local files to find the changed ones and
 * downloads each into a hash-named .part file in the work folder before Install swaps them in.
 * Install writes a journal entry before each file move, so Recover can undo a partial install
 * either when it fails or at the start of the next run. Every manifest path passes through Safe
 * before it touches the disk.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace MelraLia {
 /// <summary>
 /// One manifest file: a forward-slash path relative to Root, a SHA-256 that must be 64 lowercase
 /// hex characters, and a byte size; Validate enforces all three.
 /// </summary>
 public sealed class Entry { public string path { get; set; } public string sha256 { get; set; } public long size { get; set; } }
 /// <summary>
 /// Signed manifest body; Validate requires an empty file list when updates_paused is set and at
 /// least one file when it is not.
 /// </summary>
 public sealed class Release { public bool updates_paused { get; set; } public int schema { get; set; } public string channel { get; set; } public string version { get; set; } public string label { get; set; } public List<Entry> files { get; set; } }
 /// <summary>
 /// Outer JSON; both fields are Base64, and the signature covers the decoded payload bytes rather
 /// than the Base64 text.
 /// </summary>
 public sealed class Envelope { public string payload { get; set; } public string signature { get; set; } }
 /// <summary>
 /// Journal record for one installed path; original tells Recover whether to restore a backed-up
 /// file or just delete the new one.
 /// </summary>
 public sealed class Step { public string path { get; set; } public bool original { get; set; } }
 /// <summary>
 /// The backup field is a 32-hex-digit folder name under Work/backup that holds the originals moved
 /// aside during one install.
 /// </summary>
 public sealed class Journal { public string backup { get; set; } public List<Step> steps { get; set; } }
 /// <summary>
 /// RSA public key in .NET XML form; Parse uses it to verify manifest signatures.
 /// </summary>
 public static class PublicKey {
  public static string Xml = "<RSAKeyValue><Modulus>0KJ8AJt07oMUOSJxvDP2jJu4M00XvBOl4EaSG+5sckLxWumRLXZWYm1pZcyU51F4oeqoyG/S+DCf2Qo88jAqRx2mQda2rUtYw587xM/80iA8gZ1vEjuGk6glRXE4eO90F53BpqzVQAdxoU6TZORpt6KLh3NO0gIDdPLhLytzGJRs6QH8S1uXQVU1P4556T3MjXk5ljx+EJT8zY7NDUj6Mpn9SAV3OxD+hwG1jdp2G3teL/uj3WTCvAKsnCmyJ0fvTUGefZtfB1k/ynSV9GUNVAfA7B2OaF8F2XjgiX+c65IGiimF4BMJ/9G2wYhalGju9hplWzS6D4nuG4SFLcVOqw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
 }
 public static class Engine {
  public const string Site = "https://game-updates.example";
  public const string Channel = "MELRALIA_V1";
  /// <summary>
  /// Resolved once from the executable's folder; every client path is resolved against it.
  /// </summary>
  public static string Root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
  /// <summary>
  /// One serializer shared by all methods; the limits cap accepted JSON length and nesting depth.
  /// </summary>
  private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024, RecursionLimit = 64 };
  public static string Work { get { return Path.Combine(Root, ".bravanix-patcher"); } }
  /// <summary>
  /// Returns 64 lowercase hex characters, the same form ValidHash demands, so manifest hashes can
  /// be compared by plain string equality.
  /// </summary>
  public static string Hash(string file) { using (FileStream s = File.OpenRead(file)) using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant(); }
  public static string Digest(byte[] b) { using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
  /// <summary>
  /// \A and \z anchor the whole string, so a trailing newline is rejected, which $ would allow.
  /// </summary>
  public static bool ValidHash(string h) { return h != null && Regex.IsMatch(h, "\\A[a-f0-9]{64}\\z"); }
  /// <summary>
  /// Maps a manifest path to an absolute path under Root or throws IOException. Backslashes and
  /// characters outside the class are refused, and each segment is checked separately, because ".."
  /// matches the character pattern.
  /// </summary>
  public static string Safe(string relative) {
   if (string.IsNullOrEmpty(relative) || relative.Length > 180 || relative.IndexOf('\\') >= 0 || !Regex.IsMatch(relative, "\\A[A-Za-z0-9_. -]+(/[A-Za-z0-9_. -]+)*\\z")) throw new IOException("Cale nepermisa.");
   // Rejects "." and "..", segments ending in a dot or space (Windows strips these), and reserved
   // device names, whether alone or with an extension, such as "nul.txt" or "COM1".
   foreach (string part in relative.Split('/')) if (part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || Regex.IsMatch(part, "\\A(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\\.|$)", RegexOptions.IgnoreCase)) throw new IOException("Nume incompatibil Windows.");
   string full = Path.GetFullPath(Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar)));
   // basePath ends in a separator, so a sibling folder whose name merely begins with Root's name
   // does not pass the prefix test.
   string basePath = Root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
   if (!full.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)) throw new IOException("Destinatie in afara clientului.");
   string current = Root.TrimEnd(Path.DirectorySeparatorChar);
   // Walks each prefix from Root and refuses any existing segment that is a junction or symbolic
   // link, so writes cannot be redirected outside the client.
   foreach (string part in relative.Split('/')) { current = Path.Combine(current, part); if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Legaturile de fisiere nu sunt permise."); }
   return full;
  }
  /// <summary>
  /// Allowlist of paths the patcher may write, compared in lowercase. Top-level files must be one
  /// of the exact names or a simple .dll. Nested files must sit under one of four folders and must
  /// not end in a script or web extension, so "Pack/x.PHP" and top-level "readme.txt" are both
  /// refused.
  /// </summary>
  public static bool Managed(string path) {
   string l = path.ToLowerInvariant(); string[] exact = {"client.exe","config.exe","bravanix-version.txt","locale.cfg","cef.pak","cef_100_percent.pak","cef_200_percent.pak","cef_extensions.pak","devtools_resources.pak","icudtl.dat","snapshot_blob.bin","v8_context_snapshot.bin"};
   if (l.IndexOf('/') < 0) return Array.Exists(exact, x => x == l) || Regex.IsMatch(l, "\\A[a-z0-9_-]+\\.dll\\z");
   return Array.Exists(new[] { "pack/", "lib/", "locales/", "miles/" }, l.StartsWith) && !Regex.IsMatch(l, "\\.(php[0-9]?|phtml|phar|asp|aspx|jsp|htaccess|config|ps1|bat|cmd|vbs|lnk|url)$", RegexOptions.IgnoreCase);
  }
  public static void Validate(Release r) {
   // Schema, channel, list-size and version checks; throws on the first failure.
   if (r == null || r.schema != 1 || r.channel != Channel || r.files == null || (r.files.Count == 0 && !r.updates_paused) || (r.updates_paused && r.files.Count != 0) || r.files.Count > 2000 || string.IsNullOrEmpty(r.version) || r.version.Length > 80) throw new IOException("Manifestul nu apartine canalului public BRAVANIX.");
   var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0; var hashes = new Dictionary<string, long>();
   // Safe is called only for its exception. seen is case-insensitive, so "Client.exe" and
   // "client.exe" count as duplicates. Entries with the same hash must agree on size because they
   // share one .part file. Each file is capped at 2 GiB and the running total at 8 GiB.
   foreach (Entry f in r.files) { if (f == null) throw new IOException("Fisier invalid."); Safe(f.path); if (!Managed(f.path) || !ValidHash(f.sha256) || f.size < 0 || f.size > 2147483648L || !seen.Add(f.path)) throw new IOException("Manifest invalid sau fisier nepermis."); long old; if (hashes.TryGetValue(f.sha256, out old) && old != f.size) throw new IOException("Dimensiune contradictorie."); hashes[f.sha256] = f.size; total += f.size; if (total > 8L * 1024 * 1024 * 1024) throw new IOException("Versiune prea mare."); }
   // For every path, each parent prefix must not also be listed as a file; "pack" together with
   // "pack/root" fails.
   foreach (string p in seen) { var parts = p.Split('/'); var prefix = ""; for (int i = 0; i < parts.Length - 1; i++) { prefix = prefix == "" ? parts[i] : prefix + "/" + parts[i]; if (seen.Contains(prefix)) throw new IOException("Conflict fisier/director."); } }
  }
  /// <summary>
  /// The size cap comes before any deserialization, and the payload JSON is parsed only after the
  /// RSA SHA-256 signature over its bytes verifies.
  /// </summary>
  public static Release Parse(string text) {
   if (text.Length > 2 * 1024 * 1024) throw new IOException("Manifest prea mare.");
   Envelope e = Json.Deserialize<Envelope>(text); if (e == null) throw new IOException("Manifest invalid."); byte[] payload = Convert.FromBase64String(e.payload), sig = Convert.FromBase64String(e.signature);
   using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) { rsa.FromXmlString(PublicKey.Xml); if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), sig)) throw new IOException("Semnatura actualizarii nu este valida."); }
   // The strict UTF8Encoding throws on invalid byte sequences instead of substituting characters.
   var release = Json.Deserialize<Release>(new UTF8Encoding(false, true).GetString(payload)); Validate(release); return release;
  }
  /// <summary>
  /// Redirects are not followed, caching is disabled, and connect and read operations time out
  /// after 30 seconds.
  /// </summary>
  private static HttpWebRequest Request(string url) {
   var r = (HttpWebRequest)WebRequest.Create(url); r.Timeout = 30000; r.ReadWriteTimeout = 30000; r.AllowAutoRedirect = false; r.UserAgent = "BRAVANIX-Patcher/1"; r.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore); return r;
  }
  /// <summary>
  /// Reads in 32 KiB chunks and aborts once the total would exceed 2 MiB, the same cap Parse
  /// applies.
  /// </summary>
  public static string FetchManifest() { using (var res = (HttpWebResponse)Request(Site + "/patcher/manifest.php").GetResponse()) using (var stream = res.GetResponseStream()) using (var ms = new MemoryStream()) { byte[] b = new byte[32768]; int n; while ((n = stream.Read(b, 0, b.Length)) > 0) { if (ms.Length + n > 2 * 1024 * 1024) throw new IOException("Manifest prea mare."); ms.Write(b, 0, n); } return Encoding.UTF8.GetString(ms.ToArray()); } }
  public static bool GameOpen() {
   // Returns true only when a process with one of the three names runs this root's Client.exe. An
   // access-denied Win32Exception becomes an error instead of a guess, while
   // InvalidOperationException, raised for a process that has exited, is skipped.
   foreach (string name in new[] { "Client", "Hypnotic2", "Metin2" }) foreach (Process p in Process.GetProcessesByName(name)) using (p) { try { if (string.Equals(Path.GetFullPath(p.MainModule.FileName), Safe("Client.exe"), StringComparison.OrdinalIgnoreCase)) return true; } catch (Win32Exception) { throw new IOException("Nu pot verifica jocul. Inchide jocurile Metin2 si reincearca."); } catch (InvalidOperationException) { } }
   return false;
  }
  /// <summary>
  /// Writes to a .tmp sibling and then replaces or moves it into place, so readers see either the
  /// old or the new full content.
  /// </summary>
  private static void Atomic(string file, string content) { string tmp = file + ".tmp"; File.WriteAllText(tmp, content, new UTF8Encoding(false)); if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file); }
  public static void Recover() {
   // The journal sits on disk unsigned, so its backup name is pattern-checked and each path is
   // rechecked with Managed and Safe below.
   string journal = Path.Combine(Work, "journal.json"); if (!File.Exists(journal)) return; Journal j = Json.Deserialize<Journal>(File.ReadAllText(journal)); if (j == null || j.steps == null || !Regex.IsMatch(j.backup ?? "", "\\A[a-f0-9]{32}\\z")) throw new IOException("Jurnal de recuperare invalid.");
   // Undoes steps in reverse order. A new file is deleted. An original is restored from backup
   // only if the backup exists; if a crash came before the move, the current file is left alone.
   for (int i = j.steps.Count - 1; i >= 0; i--) { Step s = j.steps[i]; if (!Managed(s.path)) throw new IOException("Cale nepermisa in jurnal."); string file = Safe(s.path); string backup = Path.Combine(Work, "backup", j.backup, s.path.Replace('/', Path.DirectorySeparatorChar)); if (s.original) { if (File.Exists(backup)) { if (File.Exists(file)) File.Delete(file); Directory.CreateDirectory(Path.GetDirectoryName(file)); File.Move(backup, file); } } else if (File.Exists(file)) File.Delete(file); }
   File.Delete(journal);
  }
  /// <summary>
  /// Any exception triggers Recover and is then rethrown, so a failed install leaves the client as
  /// it was before.
  /// </summary>
  public static void Install(List<Entry> changed) {
   Journal journal = new Journal { backup = Guid.NewGuid().ToString("N"), steps = new List<Step>() }; string journalPath = Path.Combine(Work, "journal.json");
   try {
    Preflight(changed);
    // Checks that every backup subfolder is writable before any file is moved.
    foreach (Entry f in changed) ProbeDirectory(Path.GetDirectoryName(Path.Combine(Work, "backup", journal.backup, f.path.Replace('/', Path.DirectorySeparatorChar))));
    // The .part file is re-hashed just before use. The step is journaled before the destination
    // moves, so a crash at any point leaves a record Recover can act on.
    foreach (Entry f in changed) { string dest = Safe(f.path); string src = Path.Combine(Work, f.sha256 + ".part"); if (!File.Exists(src) || new FileInfo(src).Length != f.size || Hash(src) != f.sha256) throw new IOException("Fisierul temporar s-a schimbat."); if (Directory.Exists(dest)) throw new IOException("Destinatia este un director."); bool existed = File.Exists(dest); journal.steps.Add(new Step { path = f.path, original = existed }); Atomic(journalPath, Json.Serialize(journal));
      if (existed) { string backupFile = Path.Combine(Work, "backup", journal.backup, f.path.Replace('/', Path.DirectorySeparatorChar)); Directory.CreateDirectory(Path.GetDirectoryName(backupFile)); File.Move(dest, backupFile); }
      // overwrite is false because the destination has either been moved to backup or never
      // existed.
      Directory.CreateDirectory(Path.GetDirectoryName(dest)); File.Copy(src, dest, false);
      if (new FileInfo(dest).Length != f.size || Hash(dest) != f.sha256) throw new IOException("Verificarea dupa instalare a esuat.");
     }
    // Deleting the journal commits the install; backups stay until Update prunes them.
    if (File.Exists(journalPath)) File.Delete(journalPath);
   } catch { Recover(); throw; }
  }
  private static void Download(Entry f, Action<int> progress) {
   // A valid leftover .part from an earlier run is reused without downloading again.
   string part = Path.Combine(Work, f.sha256 + ".part"); if (File.Exists(part) && new FileInfo(part).Length == f.size && Hash(part) == f.sha256) return;
   // Up to three attempts, 1.2 seconds apart. Any failure deletes the partial file, and the third
   // failure is rethrown.
   for (int attempt = 1; attempt <= 3; attempt++) {
    try {
     using (var r = (HttpWebResponse)Request(Site + "/patcher/data/blobs/" + f.sha256 + ".bin").GetResponse()) using (var input = r.GetResponseStream()) using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None)) {
      // Stops as soon as the data outgrows the manifest size. Progress runs from 0 to 100: size
      // 1000 with 250 bytes done reports 25, and size zero reports 100.
      long done = 0; byte[] b = new byte[131072]; int n; while ((n = input.Read(b, 0, b.Length)) > 0) { done += n; if (done > f.size) throw new IOException("Download mai mare decat manifestul."); output.Write(b, 0, n); progress(f.size == 0 ? 100 : (int)(100 * done / f.size)); }
      // Flush(true) pushes the data to disk before the file is hashed.
      output.Flush(true); if (done != f.size) throw new IOException("Download incomplet.");
     }
     if (Hash(part) != f.sha256) throw new IOException("SHA256 diferit dupa download.");
     break;
    } catch { if (File.Exists(part)) File.Delete(part); if (attempt == 3) throw; Thread.Sleep(1200); }
   }
  }
  /// <summary>
  /// Proves a folder is writable by creating, writing and deleting a uniquely named file; failures
  /// propagate to the caller.
  /// </summary>
  public static void ProbeDirectory(string dir) { Directory.CreateDirectory(dir); string probe = Path.Combine(dir, ".bravanix-write-" + Guid.NewGuid().ToString("N")); try { using (var s = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { s.WriteByte(0); s.Flush(true); } } finally { if (File.Exists(probe)) File.Delete(probe); } }
  public static void Preflight(List<Entry> files) {
   ProbeDirectory(Work);
   // An existing destination must not be read-only and must open for exclusive read-write, which
   // fails while another process holds it.
   foreach (Entry f in files) { string dest = Safe(f.path); ProbeDirectory(Path.GetDirectoryName(dest)); if (File.Exists(dest)) { if ((File.GetAttributes(dest) & FileAttributes.ReadOnly) != 0) throw new UnauthorizedAccessException("Fisierul este Read-only: " + f.path); using (new FileStream(dest, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } } }
  }
  public static string Explain(Exception e) {
   if (e is UnauthorizedAccessException) return "Windows nu permite modificarea unui fisier al clientului. Inchide jocul si orice al doilea patcher. Extrage clientul complet intr-un folder local, de exemplu C:\\Games\\BRAVANIX, in afara OneDrive. Verifica Istoricul protectiei antivirusului; nu dezactiva protectia.\n\nDetalii: " + e.Message;
   // The low 16 bits 32 and 33 are the Windows sharing-violation and lock-violation error codes.
   if (e is IOException && ((e.HResult & 65535) == 32 || (e.HResult & 65535) == 33)) return "Un fisier este folosit de alt program. Inchide jocul, patcherul duplicat si sincronizarea activa a acestui folder, apoi reincearca.\n\n" + e.Message;
   if (e is WebException) return "Descarcarea nu a reusit. Verifica legatura la internet si incearca din nou. Fisierele descarcate sunt verificate inainte de instalare.\n\n" + e.Message;
   return e.Message;
  }
  /// <summary>
  /// Appends a UTC ISO 8601 timestamp and the full exception text; any failure while logging is
  /// swallowed.
  /// </summary>
  public static void Log(Exception e) { try { string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRAVANIX", "Logs"); Directory.CreateDirectory(dir); File.AppendAllText(Path.Combine(dir, "patcher.log"), DateTime.UtcNow.ToString("o") + " " + e.ToString() + Environment.NewLine); } catch { } }
  /// <summary>
  /// status receives a message and a percentage: checking runs 0 to 20, downloads 20 to 85, then 90
  /// for installing and 100 at the end.
  /// </summary>
  public static Release Update(Action<string, int> status) {
   if (!File.Exists(Safe("Client.exe")) || !File.Exists(Safe("pack/root"))) throw new IOException("Porneste BRAVANIX.exe din folderul clientului complet BRAVANIX.");
   if (GameOpen()) throw new IOException("Inchide clientul BRAVANIX inainte de actualizare.");
   status("Verific versiunea publicata pe BRAVANIX...", 0);
   // Refuses to proceed, before changing anything, when the manifest's Client.exe hash and the
   // local Client.exe hash equal the two fixed values.
   Release release = Parse(FetchManifest()); Entry clientFile = release.files.Find(f => string.Equals(f.path, "Client.exe", StringComparison.OrdinalIgnoreCase)); if (clientFile != null && clientFile.sha256 == "8a8956acb622a42f19beefdca84e90ed4b90df4ac5fb114348d73dc6c099a663" && Hash(Safe("Client.exe")) == "d5bd2b873a664c8045a71b6c0a215b0aaaccc5a24b9614b9ac0065c016122b70") throw new IOException("Clientul local este mai nou decat actualizarea publicata. Echipa BRAVANIX trebuie sa publice noua versiune; clientul nu a fost retrogradat.");
   if (release.updates_paused) { status("Fara actualizari active. Fisierele clientului raman neatinse.", 100); return release; }
   // Safe does not cover Work, so the work folder itself must not be a reparse point.
   Directory.CreateDirectory(Work); if ((File.GetAttributes(Work) & FileAttributes.ReparsePoint) != 0) throw new IOException("Stocare temporara nepermisa.");
   // Undoes any interrupted install before local files are hashed.
   Recover();
   List<Entry> changed = new List<Entry>(); int i = 0;
   // The size is compared first, so hashing happens only when sizes match. With 4 files, progress
   // reports 5, 10, 15 and 20.
   foreach (Entry f in release.files) { string path = Safe(f.path); if (!File.Exists(path) || new FileInfo(path).Length != f.size || Hash(path) != f.sha256) changed.Add(f); status("Verific: " + f.path, 20 * ++i / release.files.Count); }
   Preflight(changed);
   int done = 0;
   // Download progress is spread across the files: with 4 changed, done 1 and n 50, 20 + 65 × 1.5
   // / 4 gives 44.
   foreach (Entry f in changed) { status("Descarc: " + f.path, 20 + 65 * done / changed.Count); Download(f, n => status("Descarc: " + f.path, (int)(20 + 65 * (done + n / 100.0) / changed.Count))); done++; }
   // Downloads may take long, so the game check and Preflight are repeated before installing.
   if (GameOpen()) throw new IOException("Jocul a fost pornit intre timp. Inchide-l si reincearca.");
   Preflight(changed);
   status("Instalez fisierele verificate...", 90); Install(changed);
   // Every manifest file is re-verified, not only the changed ones.
   foreach (Entry f in release.files) { if (!File.Exists(Safe(f.path)) || new FileInfo(Safe(f.path)).Length != f.size || Hash(Safe(f.path)) != f.sha256) throw new IOException("Verificarea finala nu a trecut."); }
   Atomic(Path.Combine(Work, "last-release.json"), Json.Serialize(release));
   foreach (string p in Directory.GetFiles(Work, "*.part")) File.Delete(p);
   // Keeps only the newest backup folder by last write time and deletes the rest.
   string backups = Path.Combine(Work, "backup"); if (Directory.Exists(backups)) foreach (var old in new DirectoryInfo(backups).GetDirectories().OrderByDescending(x => x.LastWriteTimeUtc).Skip(1)) old.Delete(true);
   status("Actualizat: " + release.label + " · " + changed.Count + " fisiere descarcate.", 100);
   return release;
  }
 }
}
