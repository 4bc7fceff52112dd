// Stand-in for the Windows build of Node.js that the setup package carries: it runs this
// machine's own node with the same arguments, sharing its output, and returns its exit code.
using System.Diagnostics;
using System.Linq;

static class NodeStandIn {
    static int Main(string[] args) {
        string arguments = string.Join(" ", args.Select(argument => "\"" + argument + "\""));
        using (Process node = Process.Start(new ProcessStartInfo("node", arguments) { UseShellExecute = false })) {
            node.WaitForExit();
            return node.ExitCode;
        }
    }
}
