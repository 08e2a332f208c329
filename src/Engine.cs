/*
 * Installs the application and supports its setup window. `ValidateDestination`, `SizeLabel`,
 * `AvailableBytes` and `ReaderIsRunning` check and describe the target before a run. Without
 * administrator rights, `Install` restarts this same executable elevated and silent, then waits
 * for it. With those rights, it unpacks the zip payload, writes a public desktop shortcut, and can
 * add a printer through rundll32. `OpenPayload` reads the zip from an embedded resource, or
 * downloads it when `BuildInfo.DownloadUrl` is set. Failures reach the caller as
 * `InstallException`, sometimes carrying an exit code.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Principal;

namespace UpPdf.Setup {
  static class Engine {
    // Native.HasVirtualPrinter looks for the printer under this same name.
    internal const string PrinterName = "Up!PDF Print";

    // An unset ProgramFiles leaves a relative path, which only ValidateDestination refuses.
    internal static readonly string DefaultDirectory = Path.Combine(
      Environment.GetEnvironmentVariable("ProgramFiles") ?? "", "Up!PDF");

    /// <summary>
    /// Only rooted paths pass, and they come back normalized. For example, "  /tmp/x/../Up PDF "
    /// becomes "/tmp/Up PDF". A relative name, or a path whose characters the framework rejects,
    /// gets the same message.
    /// </summary>
    internal static string ValidateDestination(string text) {
      string directory = text.Trim();
      if (directory.Length == 0)
        throw new InstallException("Informe a pasta onde o Up!PDF será instalado.");
      try {
        if (Path.IsPathRooted(directory)) return Path.GetFullPath(directory);
      } catch (ArgumentException) {
      } catch (NotSupportedException) {
      } catch (PathTooLongException) {
      }
      throw new InstallException("Informe o caminho completo da pasta, por exemplo C:\\Program Files\\Up!PDF.");
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the unit reaches GB, so larger sizes
    /// stay in GB. For example, 1536 gives 1.5 KB, and 2 TiB gives 2048.0 GB. The decimal separator
    /// follows the current culture.
    /// </summary>
    internal static string SizeLabel(long bytes) {
      string[] units = { "bytes", "KB", "MB", "GB" };
      double size = bytes;
      int unit = 0;
      for (; size >= 1024 && unit < units.Length - 1; unit++) size /= 1024;
      return size.ToString("0.0", CultureInfo.CurrentCulture) + " " + units[unit];
    }

    internal static long AvailableBytes(string path) {
      return new DriveInfo(path).AvailableFreeSpace;
    }

    /// <summary>
    /// Counts any process on the machine with that name, with no extension.
    /// </summary>
    internal static bool ReaderIsRunning() {
      return Process.GetProcessesByName("UpPDF").Length > 0;
    }

    internal static void Install(string directory, bool printer, IProgress<string> progress) {
      if (!new WindowsPrincipal(WindowsIdentity.GetCurrent())
        .IsInRole(WindowsBuiltInRole.Administrator)) {
        // /D= goes last, since RunSilent takes the rest of the command line as the folder.
        using (Process elevated = Process.Start(new ProcessStartInfo(
          Assembly.GetExecutingAssembly().Location,
          "/S" + (printer ? "" : " /NO_PRINTER") + " /D=" + directory) { Verb = "runas" })) {
          elevated.WaitForExit();
          // The child's exit code is passed on so the elevated run's failure reaches this caller.
          // The return after it keeps this non-elevated process from copying anything itself.
          if (elevated.ExitCode != 0)
            throw new InstallException("A instalação não foi concluída. Código " +
              elevated.ExitCode + ".", elevated.ExitCode);
        }
        return;
      }
      progress?.Report("Copiando os arquivos do Up!PDF.");
      using (ZipArchive payload = OpenPayload()) {
        foreach (ZipArchiveEntry entry in payload.Entries) {
          string path = Path.Combine(directory, entry.FullName);
          // The folder is created before the name check, so directory entries (empty `Name`) still
          // produce their folders. `File.Create` overwrites files that already exist.
          Directory.CreateDirectory(Path.GetDirectoryName(path));
          if (entry.Name.Length == 0) continue;
          using (Stream source = entry.Open())
          using (Stream target = File.Create(path)) {
            source.CopyTo(target);
          }
        }
      }
      progress?.Report("Criando o atalho na área de trabalho.");
      // `AbsoluteUri` gives a file URI with spaces escaped as %20. `WriteAllText` needs the
      // Desktop folder to already exist.
      File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("PUBLIC"), "Desktop",
        "Up!PDF.url"), "[InternetShortcut]\r\nURL=" +
        new Uri(Path.Combine(directory, "UpPDF.exe")).AbsoluteUri + "\r\n");
      if (!printer) return;
      progress?.Report("Adicionando a impressora Up!PDF Print.");
      // rundll32's exit code tells nothing; the window asks Native.HasVirtualPrinter instead.
      using (Process printui = Process.Start(new ProcessStartInfo("rundll32",
        "printui.dll,PrintUIEntry /if /b \"" + PrinterName + "\" /f \"" +
        Environment.GetEnvironmentVariable("windir") + "\\inf\\prnms009.inf\"" +
        " /r \"PORTPROMPT:\" /m \"Microsoft Print To PDF\"") { UseShellExecute = false })) {
        printui.WaitForExit();
      }
    }

    /// <summary>
    /// Copying each entry to `Stream.Null` forces full decompression, so a corrupt entry throws.
    /// Any exception, including a failed download, yields 1. A readable zip without UpPDF.exe also
    /// yields 1.
    /// </summary>
    internal static int VerifyOnly() {
      try {
        using (ZipArchive payload = OpenPayload()) {
          foreach (ZipArchiveEntry entry in payload.Entries)
            using (Stream stream = entry.Open()) stream.CopyTo(Stream.Null);
          return payload.GetEntry("UpPDF.exe") != null ? 0 : 1;
        }
      } catch (Exception) {
        return 1;
      }
    }

    /// <summary>
    /// An empty `DownloadUrl` selects the embedded "Payload" resource. Otherwise the whole zip is
    /// downloaded into memory before being opened. Only `WebException` is reworded; other errors
    /// propagate.
    /// </summary>
    static ZipArchive OpenPayload() {
      if (BuildInfo.DownloadUrl.Length == 0)
        return new ZipArchive(Assembly.GetExecutingAssembly().GetManifestResourceStream("Payload"));
      try {
        using (WebClient client = new WebClient()) {
          return new ZipArchive(new MemoryStream(client.DownloadData(BuildInfo.DownloadUrl)));
        }
      } catch (WebException) {
        throw new InstallException(
          "Não foi possível baixar os arquivos do Up!PDF. Confira a conexão e tente novamente.");
      }
    }
  }
}
