/*
 * Updates the program from GitHub releases: it finds the latest stable release, downloads its
 * Windows ZIP, checks the ZIP's size and SHA-256 digest, extracts the expected files into a
 * staging folder and moves them into the install directory, undoing the moves if one fails. Main
 * has two modes. "--check" returns the release's version code, or 0 on any failure. "--install
 * <code>" shows a small window and runs Install on a background task under a named mutex. Install
 * calls Latest, Find, Fetch, Extract and Apply in that order. The embedded "files" list defines
 * both the exact package contents and the files to replace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal class Updater {
    private const string Project = "Midania/MSSagaNative";
    private const string Package = "MSSagaNative-Windows-x64.zip";
    /// <summary>
    /// Caps the asset size that Find will accept; the download is then bounded by the same figure,
    /// because Install passes asset.size to Fetch as its maximum.
    /// </summary>
    private const int Limit = 256 * 1024 * 1024;

    /// <summary>
    /// Property names match GitHub's release JSON keys so JavaScriptSerializer can fill them by
    /// name.
    /// </summary>
    public class Release { public string tag_name { get; set; } public bool draft { get; set; } public bool prerelease { get; set; } public Asset[] assets { get; set; } }
    public class Asset { public string name { get; set; } public string digest { get; set; } public int size { get; set; } }

    internal static int VersionCode(string tag) {
        // Each part is 0 to 999 with no leading zeros, so packing the parts keeps codes unique and
        // ordered. For example, v1.2.3 becomes 1*1000000 + 2*1000 + 3 = 1002003, and the largest
        // code, 999999999, still fits in an int.
        Match m = Regex.Match(tag, @"\Av(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,2})\z");
        if (!m.Success)
            throw new InvalidDataException("Unsupported version.");
        return int.Parse(m.Groups[1].Value) * 1000000 + int.Parse(m.Groups[2].Value) * 1000 + int.Parse(m.Groups[3].Value);
    }

    private static void Fetch(string url, Stream output, int max) {
        Uri current = new Uri(url);
        // Redirects are followed by hand (AllowAutoRedirect is off), so every hop is checked again
        // for HTTPS and an allowed GitHub host; after five hops the loop ends with an error.
        for (int redirects = 0; redirects < 5; redirects++) {
            if (current.Scheme != "https" || (current.Host != "api.github.com" && current.Host != "github.com" && !current.Host.EndsWith(".githubusercontent.com", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Unexpected download location.");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(current);
            request.UserAgent = "MSSagaNative-Updater";
            request.AllowAutoRedirect = false;
            request.Timeout = request.ReadWriteTimeout = 15000;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400) {
                    // The Location header may be relative, so it is resolved against the current
                    // URI.
                    current = new Uri(current, response.Headers["Location"]);
                    continue;
                }
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new IOException("Download failed.");
                using (Stream input = response.GetResponseStream()) {
                    byte[] b = new byte[65536];
                    int n;
                    while ((n = input.Read(b, 0, b.Length)) != 0) {
                        // output.Length counts the bytes already written, so callers pass an empty
                        // stream. The limit is tested before each write, so oversized data is
                        // never stored.
                        if (output.Length + n > max)
                            throw new InvalidDataException("Download exceeds expected size.");
                        output.Write(b, 0, n);
                    }
                }
                return;
            }
        }
        throw new IOException("Too many redirects.");
    }

    private static Release Latest() {
        using (MemoryStream ms = new MemoryStream()) {
            // The release metadata is limited to 1 MiB.
            Fetch("https://api.github.com/repos/" + Project + "/releases/latest", ms, 1048576);
            ms.Position = 0;
            Release r = new JavaScriptSerializer().Deserialize<Release>(new StreamReader(ms).ReadToEnd());
            if (r.draft || r.prerelease)
                throw new InvalidDataException("No stable version available.");
            return r;
        }
    }

    private static Asset Find(Release r) {
        foreach (Asset a in r.assets)
            if (a.name == Package && a.size > 0 && a.size <= Limit && Regex.IsMatch(a.digest ?? "", @"\Asha256:[a-f0-9]{64}\z"))
                return a;
        throw new InvalidDataException("No verified Windows package available.");
    }

    internal static string[] Files() {
        // Reads one relative path per line; blank lines are dropped. The order of this list is the
        // order Apply replaces files in.
        using (StreamReader r = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("files")))
            return r.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    internal static void Extract(Stream data, Asset asset, string stage) {
        data.Position = 0;
        using (SHA256 sha = SHA256.Create()) {
            // The digest is formatted like the pattern Find requires, so a plain string comparison
            // with the release value works.
            string digest = "sha256:" + BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            if (data.Length != asset.size || digest != asset.digest) throw new InvalidDataException("Download verification failed.");
        }
        data.Position = 0;
        HashSet<string> expected = new HashSet<string>(Files(), StringComparer.Ordinal);
        // leaveOpen is true because Install's using block owns and disposes the stream.
        using (ZipArchive zip = new ZipArchive(data, ZipArchiveMode.Read, true)) {
            long remaining = 512L * 1024 * 1024;
            foreach (ZipArchiveEntry entry in zip.Entries) {
                // The disc_extracted/ folder entry is the only entry allowed outside the list.
                if (entry.FullName == "disc_extracted/" && entry.Length == 0)
                    continue;
                // Remove also rejects duplicates, because a name seen a second time is already
                // gone from the set. remaining limits the declared total size to 512 MiB.
                if (!expected.Remove(entry.FullName) || entry.Length < 1 || entry.Length > remaining)
                    throw new InvalidDataException("Unexpected ZIP contents.");
                remaining -= entry.Length;
                // CreateNew makes the extraction fail rather than overwrite a file already in the
                // stage folder.
                using (Stream input = entry.Open(), output = File.Open(Path.Combine(stage, entry.FullName), FileMode.CreateNew)) {
                    byte[] b = new byte[65536];
                    int n;
                    while ((n = input.Read(b, 0, b.Length)) != 0) {
                        // The declared entry length is not relied on: actual bytes are checked for
                        // both overrun and shortfall.
                        if (output.Length + n > entry.Length)
                            throw new InvalidDataException("Bad file size.");
                        output.Write(b, 0, n);
                    }
                    if (output.Length != entry.Length) throw new InvalidDataException("Incomplete file.");
                }
            }
            // Any listed file missing from the archive fails the whole extraction.
            if (expected.Count != 0)
                throw new InvalidDataException("Incomplete package.");
        }
    }

    internal static void Apply(string root, string stage) {
        // Holds undo actions; popping the stack reverses the steps, newest first.
        Stack<Action> completed = new Stack<Action>();
        try {
            foreach (string f in Files()) {
                string destination = Path.Combine(root, f), source = Path.Combine(stage, f);
                string backup = source + ".bak";
                if (File.Exists(destination)) {
                    if ((File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Linked file in installation.");
                    // The backup sits in the stage folder, which Install creates under root. Its
                    // undo action is pushed before the new file arrives, so a rollback deletes the
                    // new file first and then restores the backup.
                    File.Move(destination, backup);
                    completed.Push(() => File.Move(backup, destination));
                }
                File.Move(source, destination);
                completed.Push(() => File.Delete(destination));
            }
        } catch {
            bool failed = false;
            while (completed.Count > 0) {
                // Every undo action is still tried after one fails; the failed flag records the
                // problem for the message below.
                try { completed.Pop()(); } catch { failed = true; }
            }
            if (failed)
                throw new IOException("Rollback incomplete. Keep backups in " + stage + " and reinstall from GitHub.");
            throw;
        }
    }

    private static void Install(int expected) {
        Release release = Latest();
        // The expected code comes from an earlier --check, so this rejects a release that changed
        // between check and install.
        if (VersionCode(release.tag_name) != expected)
            throw new IOException("Release changed. Check again.");
        Asset asset = Find(release);
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string stage = Path.Combine(root, ".update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try {
            using (MemoryStream data = new MemoryStream()) {
                Fetch("https://github.com/" + Project + "/releases/download/" + release.tag_name + "/" + Package, data, asset.size);
                Extract(data, asset, stage);
            }
        } catch {
            // A failed download or verification leaves only partial files, so the stage folder goes too.
            try { Directory.Delete(stage, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
        // Apply is outside the cleanup catch, so if it fails the stage folder is kept, along with
        // any backups it holds.
        Apply(root, stage);
        foreach (string f in Files()) {
            try { File.Delete(Path.Combine(stage, f + ".bak")); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        // The non-recursive delete succeeds only if the stage folder is empty.
        try { Directory.Delete(stage); } catch (IOException) { }
        Process.Start(Path.Combine(root, "MSSagaLauncher.exe"));
    }

    [STAThread]
    static int Main(string[] args) {
        // Requests use TLS 1.2 for GitHub's HTTPS endpoints.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        if (args.Length == 1 && args[0] == "--check") {
            // The exit code carries the version code; 0 means no usable update.
            try { Release r = Latest(); Find(r); return VersionCode(r.tag_name); }
            catch { return 0; }
        }
        if (args.Length != 2 || args[0] != "--install" || !int.TryParse(args[1], out int version) || version <= 0)
            return 0;
        using (Mutex mutex = new Mutex(false, "Local\\MSSagaNativeUpdate")) {
            // WaitOne(0) does not block, so a second updater exits at once with 1.
            // AbandonedMutexException still grants ownership, so the update goes on.
            try { if (!mutex.WaitOne(0)) return 1; } catch (AbandonedMutexException) { }
            Application.EnableVisualStyles();
            Form window = new Form { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath), Text = "Updating MS Saga Native", Width = 420, Height = 120, ControlBox = false, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog };
            window.Controls.Add(new Label { Text = "Downloading and verifying the GitHub release...", Left = 20, Top = 14, AutoSize = true });
            window.Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Left = 20, Top = 42, Width = 365 });
            // The work starts once the window is shown and runs off the UI thread. Closing the
            // window afterwards ends Application.Run, whether the update worked or failed.
            window.Shown += async delegate {
                try { await Task.Run(() => Install(version)); }
                catch (Exception ex) { MessageBox.Show(window, ex.Message + "\nClose the game and retry, or download the ZIP from GitHub Releases.", "Update failed"); }
                window.Close();
            };
            Application.Run(window);
        }
        return 0;
    }
}
