/*
 * Shows a Windows Forms setup dialog that unpacks an embedded zip payload into a new folder under
 * the local application data directory. Before unpacking, it checks the payload against a SHA-256
 * digest and a fixed list of file names. It then runs the bundled node.exe on the setup driver
 * script and shows the driver's progress. The driver reports on standard output, one JSON object
 * per line, and its "message" and "error" strings feed the status label and the failure text.
 * While Install runs, the running flag blocks closing the window; afterwards the staging folder is
 * removed. Main can instead verify the package without showing the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

partial class PrinoDorSetup : Form {
    /// <summary>
    /// Each name the payload must contain exactly once. Extract rejects any other entry name, and
    /// Cleanup deletes only these names, so a file added to the package must also be listed here.
    /// </summary>
    private static readonly string[] Allowed = new string[] {"node.exe","Node-LICENSE.txt","settings.json","connector.html","connector-setup.ps1","connector-chain.ps1","prinodor-connector.cjs","prinodor-play.cjs","Play PrinoDor.vbs","install-prinodor-shortcut.cjs","prinodor-setup-driver.cjs"};
    private Label status;
    private ProgressBar progress;
    private Button playButton;
    private Button accountButton;
    private bool running;
    private string staging;

    private PrinoDorSetup() {
        Text = "PrinoDor Setup";
        ClientSize = new Size(510, 265);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(15, 36, 43);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10);
        Label heading = new Label{Text="Welcome to PrinoDor", Font=new Font("Segoe UI", 23, FontStyle.Bold), AutoSize=true, Location=new Point(25,22)};
        Controls.Add(heading);
        status = new Label{Text="Preparing setup...", Location=new Point(28,85), Size=new Size(450,65)};
        Controls.Add(status);
        progress = new ProgressBar{Location=new Point(28,151), Size=new Size(450,12), Style=ProgressBarStyle.Marquee};
        Controls.Add(progress);
        // Both action buttons start disabled and are enabled only after Install finishes
        // successfully.
        accountButton = new Button{Text="Create account", Location=new Point(28,195), Size=new Size(145,38), Enabled=false};
        accountButton.Click += delegate { Process.Start("https://login.example/index.html"); };
        Controls.Add(accountButton);
        playButton = new Button{Text="Play PrinoDor", Location=new Point(190,195), Size=new Size(145,38), Enabled=false};
        // Runs the launcher script from the per-user install location under wscript.exe from
        // System32, without a console window, then closes the dialog.
        playButton.Click += delegate {
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "wscript.exe"),
                "\"" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrinoDorConnector", "launcher", "Play PrinoDor.vbs") + "\"") {
                UseShellExecute = false, CreateNoWindow = true
            });
            Close();
        };
        Controls.Add(playButton);
        Button closeButton = new Button{Text="Close", Location=new Point(353,195), Size=new Size(125,38)};
        closeButton.Click += delegate { Close(); };
        Controls.Add(closeButton);
        // Cancels every close request while Install is running, including one from the Close
        // button.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (running) { e.Cancel = true; } };
        // Setup starts as soon as the window first appears, with no user action.
        Shown += async delegate { await Install(); };
    }

    /// <summary>
    /// Each call unpacks into its own folder named by a new GUID in "N" form (32 hex digits), which
    /// is what Cleanup later checks for. The method returns that folder's path.
    /// </summary>
    private static string Extract() {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrinoDorConnector", "setup", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        using (Stream stream = typeof(PrinoDorSetup).Assembly.GetManifestResourceStream("PrinoDorPayload")) {
            if (stream == null) { throw new Exception("The setup package is incomplete."); }
            using (SHA256 sha = SHA256.Create()) {
                // The digest is uppercase hex without dashes, so bytes 0A FF become "0AFF". The
                // comparison is exact and case-sensitive, so PayloadHash must use this same form.
                string digest = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                if (digest != PayloadHash) { throw new Exception("The setup package checksum does not match."); }
            }
            // Hashing read the stream to its end, so without this rewind the archive could not be
            // read.
            stream.Position = 0;
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read)) {
                HashSet<string> names = new HashSet<string>();
                long totalSize = 0;
                // This first pass checks every entry before anything is written. A name that is
                // not allowed or is repeated fails, and the running total of uncompressed sizes
                // must stay at or below 110,000,000 bytes.
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    if (Array.IndexOf(Allowed, entry.FullName) < 0 || !names.Add(entry.FullName)) { throw new Exception("Unexpected setup file."); }
                    totalSize += entry.Length;
                    if (totalSize > 110000000) { throw new Exception("Setup package is too large."); }
                }
                // Unknown and duplicate names were already rejected, so a matching count means
                // every allowed file is present.
                if (names.Count != Allowed.Length) { throw new Exception("A required setup file is missing."); }
                foreach (ZipArchiveEntry entry in archive.Entries) {
                    entry.ExtractToFile(Path.Combine(folder, entry.FullName));
                }
            }
        }
        return folder;
    }

    /// <summary>
    /// Acts only on a path under the setup folder whose last part parses as an "N" GUID; any other
    /// path, or null, returns silently. The folder itself is deleted only once nothing else remains
    /// in it.
    /// </summary>
    private static void Cleanup(string folder) {
        if (folder == null) { return; }
        string trustedRoot = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrinoDorConnector", "setup")) + Path.DirectorySeparatorChar;
        string fullFolder = Path.GetFullPath(folder);
        if (!fullFolder.StartsWith(trustedRoot, StringComparison.OrdinalIgnoreCase) || !Guid.TryParseExact(Path.GetFileName(fullFolder), "N", out _)) { return; }
        foreach (string name in Allowed) {
            string path = Path.Combine(fullFolder, name);
            if (File.Exists(path)) { File.Delete(path); }
        }
        if (Directory.Exists(fullFolder) && Directory.GetFileSystemEntries(fullFolder).Length == 0) { Directory.Delete(fullFolder); }
    }

    private async Task Install() {
        running = true;
        try {
            staging = await Task.Run(delegate { return Extract(); });
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(staging, "node.exe"), "\"" + Path.Combine(staging, "prinodor-setup-driver.cjs") + "\"");
            info.WorkingDirectory = staging; info.UseShellExecute = false; info.CreateNoWindow = true; info.RedirectStandardOutput = true; info.RedirectStandardError = true;
            using (Process process = Process.Start(info)) {
                // Standard error is drained at the same time, so the child cannot stall on a full
                // error pipe while standard output is read line by line.
                Task<string> errorTask = process.StandardError.ReadToEndAsync();
                string line, error = null;
                // These awaits resume on the UI thread, so the status label can be set directly.
                // Lines that are not JSON are skipped by the empty catch.
                while ((line = await process.StandardOutput.ReadLineAsync()) != null) {
                    try {
                        Dictionary<string, string> update = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(line);
                        if (update.ContainsKey("message")) { status.Text = update["message"]; }
                        if (update.ContainsKey("error")) { error = update["error"]; }
                    } catch { }
                }
                // The wait runs on the thread pool so the window stays responsive.
                await Task.Run(delegate { process.WaitForExit(); });
                await errorTask;
                // The last error the driver reported is shown only when the exit code is nonzero;
                // otherwise a generic message is used.
                if (process.ExitCode != 0) { throw new Exception(error ?? "Setup could not finish. Close the game and any old helper, then try again."); }
            }
            status.Text = "You're ready! Create a PrinoDor account if you need one, then use your PrinoDor desktop icon.";
            playButton.Enabled = true; accountButton.Enabled = true;
        } catch (Exception error) {
            // Every failure, including checksum and allowlist errors from Extract, ends up here
            // and leaves both action buttons disabled.
            status.Text = error.Message;
        } finally {
            // Whatever the outcome, the marquee becomes a full bar and cleanup runs with its own
            // errors ignored. If Extract threw, staging is still null and Cleanup returns at once.
            running = false; progress.Style = ProgressBarStyle.Blocks; progress.Value = progress.Maximum;
            try { Cleanup(staging); } catch { }
        }
    }

    [STAThread]
    static void Main(string[] args) {
        if (args.Length == 2 && args[0] == "--verify-package") {
            string tempFolder = null;
            try { tempFolder = Extract(); File.WriteAllText(args[1], "PASS: embedded payload checksum, file allowlist and extraction verified. No helper executed; no connection changes made."); }
            finally { Cleanup(tempFolder); }
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new PrinoDorSetup());
    }
}
