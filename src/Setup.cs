/*
 * Entry point that fixes the culture to pt-BR and then picks a mode from the switches: /VERIFY
 * runs only verification, /S installs silently, and otherwise the setup window runs. /VERIFY is
 * checked first, so it wins when both switches appear.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace UpPdf.Setup {
  static class Setup {
    [STAThread]
    static int Main(string[] args) {
      CultureInfo culture = CultureInfo.GetCultureInfo("pt-BR");
      CultureInfo.DefaultThreadCurrentCulture = culture;
      CultureInfo.DefaultThreadCurrentUICulture = culture;
      AppContext.SetSwitch("Switch.System.Windows.DoNotScaleForDpiChanges", false);
      if (args.Any(arg => arg.Equals("/VERIFY", StringComparison.OrdinalIgnoreCase)))
        return Engine.VerifyOnly();
      if (args.Any(arg => arg.Equals("/S", StringComparison.OrdinalIgnoreCase)))
        return RunSilent(args);
      return RunWindow();
    }

    static int RunWindow() {
      Application app = new Application();
      return app.Run(new SetupWindow().Window);
    }

    static int RunSilent(string[] args) {
      try {
        string commandLine = Environment.CommandLine;
        // Everything after " /D=" in the raw command line becomes the folder, spaces and later
        // switches included, so /D= must come last; "/S /D=C:\Up PDF" gives C:\Up PDF.
        int at = commandLine.IndexOf(" /D=", StringComparison.OrdinalIgnoreCase);
        string directory = at < 0 ? Engine.DefaultDirectory :
          commandLine.Substring(at + 4).Trim('"');
        bool printer = !args.Any(arg =>
          arg.Equals("/NO_PRINTER", StringComparison.OrdinalIgnoreCase));
        Engine.Install(Engine.ValidateDestination(directory), printer, null);
        return 0;
      } catch (Win32Exception error) {
        return error.NativeErrorCode;
      } catch (InstallException error) {
        return error.ExitCode;
      } catch (Exception) {
        return 1;
      }
    }
  }
}
