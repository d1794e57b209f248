/*
 * Runs the built updater assembly under mono as a child process, with HOME and http_proxy taken
 * from a Python stub server started for each test. Serve must be called before Run, because Run
 * passes on the home and proxy values that Serve parses from the stub's first output line. The
 * stub serves the files in the release folder under a given tag. Exit codes carry the results.
 * Dispose kills the stub and deletes the whole temp tree, including the stub's certificates.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

// Runs the built Updater.exe under Mono as the launcher does, against the GitHub stand-in in stubs/.
public class JobTests : IDisposable {
    /// <summary>
    /// Gives each test instance its own folder, created at construction, so repeated or parallel
    /// runs never share files.
    /// </summary>
    readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// updater is the path of the assembly that holds Updater, which is the executable the tests
    /// launch; release is assigned in the constructor.
    /// </summary>
    readonly string release, updater = typeof(Updater).Assembly.Location;
    /// <summary>
    /// Reads the non-public static constant Package by reflection; its value is the package file
    /// name expected in release.
    /// </summary>
    readonly string package = (string)typeof(Updater).GetField("Package", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
    Process stub;
    string home, proxy;

    public JobTests() { release = Directory.CreateDirectory(Path.Combine(temp, "release")).FullName; }

    public void Dispose() {
        // stub stays null when a test never called Serve; waiting for exit lets the killed process
        // let go of its files before the tree is deleted.
        if (stub != null) { stub.Kill(); stub.WaitForExit(); }
        Directory.Delete(temp, true);
    }

    void Serve(string tag) {
        // Binding port 0 lets the OS pick a free loopback port, and the listener is stopped at
        // once so the stub can bind that same port.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/github.py");
        ProcessStartInfo start = new ProcessStartInfo("python3", string.Format("\"{0}\" {1} {2} \"{3}\"", script, port, tag, release)) { UseShellExecute = false, RedirectStandardOutput = true };
        // The stand-in's certificates go under temp, which Dispose deletes.
        start.EnvironmentVariables["TMPDIR"] = temp;
        stub = Process.Start(start);
        // The first line must be exactly HOME=<path> http_proxy=<url>; a null read becomes an
        // empty string, so a stub that printed nothing fails the assertion rather than throwing.
        Match m = Regex.Match(stub.StandardOutput.ReadLine() ?? "", @"\AHOME=(\S+) http_proxy=(\S+)\z");
        Assert.True(m.Success);
        home = m.Groups[1].Value;
        proxy = m.Groups[2].Value;
    }

    int Run(string exe, string args) {
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables["http_proxy"] = proxy;
        using (Process p = Process.Start(start)) {
            // A 60-second limit keeps a hung updater from stalling the suite; the process is
            // killed before the timeout is reported.
            if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException(exe + " " + args); }
            return p.ExitCode;
        }
    }

    [Fact]
    public void CheckGivesTheVersionOfAVerifiedPackage() {
        // notes.txt fills the release without the package, and the first --check is expected to
        // return 0.
        File.WriteAllText(Path.Combine(release, "notes.txt"), "notes");
        Serve("v0.0.42");
        Assert.Equal(0, Run(updater, "--check"));
        // Once the package file exists, --check must return the tag's version code: for v0.0.42
        // that is 0*1000000 + 0*1000 + 42 = 42.
        File.WriteAllText(Path.Combine(release, package), "zip");
        Assert.Equal(Updater.VersionCode("v0.0.42"), Run(updater, "--check"));
    }

    [Fact]
    public void InstallSwapsInThePackageAndStartsTheLauncher() {
        // Each packaged file is a program that writes its own name to "ran" beside it.
        string program = Path.Combine(temp, "program.exe");
        // Compiles a small executable in-process; every listed file later gets these same bytes.
        CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = program },
            "class P { static void Main() { System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"ran\", System.IO.Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().Location)); } }");
        Assert.False(built.Errors.HasErrors);
        byte[] bytes = File.ReadAllBytes(program);
        using (FileStream zip = File.Create(Path.Combine(release, package)))
            RuleTests.Package(Updater.Files(), n => bytes).WriteTo(zip);
        // root acts as the install folder, holding an old copy of every listed file and a copy of
        // the updater that is run from there.
        string root = Directory.CreateDirectory(Path.Combine(temp, "game")).FullName, exe = Path.Combine(root, Path.GetFileName(updater));
        foreach (string f in Updater.Files())
            File.WriteAllText(Path.Combine(root, f), "old");
        File.Copy(updater, exe, true);
        Serve("v0.0.7");
        // --install takes the numeric version code, 7 for v0.0.7, not the tag.
        Assert.Equal(0, Run(exe, "--install " + Updater.VersionCode("v0.0.7")));
        foreach (string f in Updater.Files())
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(root, f)));
        // No .update-* staging folder may be left in root.
        Assert.Empty(Directory.GetDirectories(root, ".update-*"));
        string marker = Path.Combine(root, "ran");
        // The launched program runs on its own, so the test polls up to 300 × 100 ms = 30 s for
        // the marker.
        for (int i = 0; i < 300 && !File.Exists(marker); i++)
            Thread.Sleep(100);
        // The marker must name a listed file other than the updater itself, showing that a
        // different program was started.
        Assert.Contains(File.ReadAllText(marker), Updater.Files().Except(new[] { Path.GetFileName(updater) }));
    }
}
