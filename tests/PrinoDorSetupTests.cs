/*
 * Runs the built PrinoDorSetup.exe under mono with HOME pointed at a fresh temporary folder, then
 * checks what it writes under the connector data folder and the Desktop. Start launches the
 * process, RunSetup polls until the staging folder is empty, Xdotool clicks the setup window, and
 * Dispose kills any leftover process and deletes the home folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Drives the built setup under Mono as a user does, each test with a fresh home folder. The tests
// share one class, so their windows come one at a time.
public class PrinoDorSetupTests : IDisposable {
    /// <summary>
    /// Goes up four folders from the test binaries' folder to reach the folder holding src and
    /// stubs.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
    /// <summary>
    /// A new GUID in "N" form (32 hex digits, no hyphens) gives each test instance its own home.
    /// </summary>
    private readonly string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private Process setup;

    private string Connector(string name) { return Path.Combine(home, ".local", "share", "PrinoDorConnector", name); }

    private void Start(string arguments) {
        Directory.CreateDirectory(home);
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "src", "bin", "Debug", "net48", "PrinoDorSetup.exe") + "\" " + arguments);
        info.UseShellExecute = false; info.RedirectStandardOutput = true; info.WorkingDirectory = Path.Combine(Root, "stubs");
        // HOME is replaced and XDG_DATA_HOME removed so data falls back to HOME/.local/share, the
        // folder Connector builds paths under.
        info.EnvironmentVariables["HOME"] = home;
        info.EnvironmentVariables.Remove("XDG_DATA_HOME");
        setup = Process.Start(info);
    }

    // Setup has finished once its staging folder is removed and setup/ stands empty.
    private void RunSetup() {
        Start("");
        // Polls up to 600 times at 100 ms, about 60 seconds.
        for (int tries = 0; tries < 600 && !(Directory.Exists(Connector("setup")) && Directory.GetFileSystemEntries(Connector("setup")).Length == 0); tries++) { Thread.Sleep(100); }
        // If setup/ never appeared, this throws instead, which also fails the test.
        Assert.Empty(Directory.GetFileSystemEntries(Connector("setup")));
    }

    private static string Xdotool(string arguments) {
        using (Process xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true })) {
            string output = xdotool.StandardOutput.ReadToEnd();
            xdotool.WaitForExit();
            // Keeps only the first line, such as the first window id that search prints.
            return output.Split('\n')[0];
        }
    }

    public void Dispose() {
        // Kills a setup still running so its window does not outlive the test.
        if (setup != null && !setup.HasExited) { setup.Kill(); }
        Directory.Delete(home, true);
    }

    [Fact]
    public void VerifyPackageWritesPassAndLeavesNothing() {
        string result = Path.Combine(home, "out.txt");
        Start("--verify-package \"" + result + "\"");
        Assert.True(setup.WaitForExit(60000));
        Assert.StartsWith("PASS: embedded payload checksum", File.ReadAllText(result));
        Assert.Empty(Directory.GetFileSystemEntries(Connector("setup")));
    }

    [Fact]
    public void SetupInstallsLauncherAndDesktopIcon() {
        RunSetup();
        string launcher = Connector(Path.Combine("launcher", "Play PrinoDor.vbs"));
        Assert.True(File.Exists(launcher));
        Assert.Contains("URL=" + new Uri(launcher).AbsoluteUri + "\r\n", File.ReadAllText(Path.Combine(home, "Desktop", "PrinoDor.url")));
    }

    [Fact]
    public void DriverFailureInstallsNothing() {
        // A plain file named launcher stands where the launcher folder must go.
        Directory.CreateDirectory(Path.GetDirectoryName(Connector("launcher")));
        File.WriteAllText(Connector("launcher"), "");
        RunSetup();
        // The blocking file is left as it was, and no Desktop shortcut is made.
        Assert.True(File.Exists(Connector("launcher")));
        Assert.False(File.Exists(Path.Combine(home, "Desktop", "PrinoDor.url")));
    }

    [Fact]
    public void CreateAccountThenPlayOpenSignUpAndRunLauncher() {
        RunSetup();
        // --sync makes the search wait until the window exists.
        string window = Xdotool("search --sync --name \"PrinoDor Setup\"");
        // Each click lands on the centre of a button, from its Location and Size in the window.
        Xdotool("mousemove --window " + window + " 100 214 click 1");
        Xdotool("mousemove --window " + window + " 262 214 click 1");
        Assert.True(setup.WaitForExit(30000));
        // Output is read only after exit, once both clicks have run.
        string output = setup.StandardOutput.ReadToEnd();
        Assert.Contains("sign-up page https://login.example/index.html", output);
        Assert.Contains("wscript " + Connector(Path.Combine("launcher", "Play PrinoDor.vbs")), output);
    }
}
