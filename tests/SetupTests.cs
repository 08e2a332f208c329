/*
 * Runs the built Setup.exe under mono the way a user would. Each test instance gets a new random
 * temp root with ProgramFiles, PUBLIC and PRINTERS pointed inside it. The Stubs folder provides
 * the expected payload files and a rundll32 placed first on PATH. The tests then check exit codes,
 * installed files, the desktop shortcut, and the PRINTERS file that rundll32 is expected to fill.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace UpPdf.Setup {
  public class SetupTests {
    /// <summary>
    /// Four levels above the test binaries.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(
      Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    readonly string root = Directory.CreateDirectory(
      Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    // Starts Setup.exe as a user would, with the stand-in spooler tool on PATH when asked.
    int Run(string arguments, bool spooler = true, string exe = "Setup.exe") {
      // Install writes the shortcut here without creating the folder.
      Directory.CreateDirectory(Path.Combine(root, "pub", "Desktop"));
      ProcessStartInfo start = new ProcessStartInfo("mono", "\"" +
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + arguments) {
        UseShellExecute = false, WorkingDirectory = root
      };
      start.EnvironmentVariables["ProgramFiles"] = Path.Combine(root, "pf");
      start.EnvironmentVariables["PUBLIC"] = Path.Combine(root, "pub");
      start.EnvironmentVariables["PRINTERS"] = Path.Combine(root, "printers");
      // The ':' separator is the Unix PATH form this mono run uses.
      if (spooler)
        start.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
      using (Process setup = Process.Start(start)) {
        setup.WaitForExit();
        return setup.ExitCode;
      }
    }

    /// <summary>
    /// Every file under stubs/payload must appear with the same content at the same relative path
    /// under `directory`, and the shortcut must point at its UpPDF.exe.
    /// </summary>
    void AssertInstalled(string directory) {
      string payload = Path.Combine(Stubs, "payload");
      foreach (string file in Directory.GetFiles(payload, "*", SearchOption.AllDirectories))
        Assert.Equal(File.ReadAllText(file),
          File.ReadAllText(directory + file.Substring(payload.Length)));
      Assert.Contains(new Uri(Path.Combine(directory, "UpPDF.exe")).AbsoluteUri,
        File.ReadAllText(Path.Combine(root, "pub", "Desktop", "Up!PDF.url")));
    }

    [Fact]
    public void InstallsFilesShortcutAndPrinter() {
      string directory = Path.Combine(root, "Up PDF");
      Assert.Equal(0, Run("/S /D=" + directory));
      AssertInstalled(directory);
      Assert.Equal(new[] { "Up!PDF Print" }, File.ReadAllLines(Path.Combine(root, "printers")));
      // Deleting the file lets the next run show that /NO_PRINTER adds no printer.
      File.Delete(Path.Combine(root, "printers"));
      // Without /D=, the target is `DefaultDirectory`, which lies under the redirected
      // ProgramFiles.
      Assert.Equal(0, Run("/S /NO_PRINTER"));
      AssertInstalled(Path.Combine(root, "pf", "Up!PDF"));
      Assert.False(File.Exists(Path.Combine(root, "printers")));
    }

    [Fact]
    public void FailsWithTheExitCodeOfTheError() {
      // A relative folder must fail before anything is created; only the pub tree made by `Run`
      // may exist.
      Assert.Equal(1, Run("/S /D=relativa"));
      Assert.Equal(new[] { "pub" }, Array.ConvertAll(
        Directory.GetFileSystemEntries(root), Path.GetFileName));
      Assert.Empty(Directory.GetFiles(Path.Combine(root, "pub", "Desktop")));
      // No rundll32 on PATH: the Win32Exception's code, file not found.
      Assert.Equal(2, Run("/S /D=" + Path.Combine(root, "dir"), spooler: false));
    }

    [Fact]
    public void VerifiesTheEmbeddedPayload() {
      Assert.Equal(0, Run("/VERIFY"));
    }

    [Fact]
    public async Task OnlineBuildDownloadsThePayload() {
      string online = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "online", "Setup.exe");
      // Loading from bytes lets the test read its resources and constants without running it.
      // `GetRawConstantValue` reads `CanSkipPrinter` as a compile-time constant.
      Assembly built = Assembly.Load(File.ReadAllBytes(online));
      Assert.DoesNotContain("Payload", built.GetManifestResourceNames());
      Assert.False((bool)built.GetType("UpPdf.Setup.BuildInfo")
        .GetField("CanSkipPrinter", BindingFlags.Static | BindingFlags.NonPublic)
        .GetRawConstantValue());
      // With nothing listening yet, the download fails and verification returns 1.
      Assert.Equal(1, Run("/VERIFY", exe: online));
      using (HttpListener server = new HttpListener()) {
        server.Prefixes.Add("http://127.0.0.1:8137/");
        server.Start();
        // Serves one request with the built payload zip; the second verify is expected to download
        // from this address.
        Task serve = Task.Run(() => {
          HttpListenerContext request = server.GetContext();
          byte[] zip = File.ReadAllBytes(Path.Combine(Stubs, "../src/obj/Payload.zip"));
          request.Response.OutputStream.Write(zip, 0, zip.Length);
          request.Response.Close();
        });
        Assert.Equal(0, Run("/VERIFY", exe: online));
        await serve;
      }
    }
  }
}
