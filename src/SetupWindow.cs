/*
 * Drives the interactive installer window, loaded from embedded XAML. The options pane collects a
 * folder and a printer choice; Apply validates them, runs Engine.Install on a worker task that
 * reports progress into a label, then shows a finish pane that can launch the app. The installing
 * and finished flags gate closing, Escape and repeated clicks. SetStage swaps the three panes and
 * highlights the matching sidebar step, while FitWindow and FitSidebar fit the window to the work
 * area and hide the sidebar when it is narrow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

namespace UpPdf.Setup {
  sealed class SetupWindow {
    internal Window Window { get; private set; }
    readonly TextBox destination;
    readonly CheckBox printer;
    readonly Button action, cancel;
    readonly TextBlock footer, error;
    /// <summary>
    /// installing blocks closing and re-entry while the task runs; finished turns the action button
    /// into a launcher.
    /// </summary>
    bool installing, finished;
    string installedDirectory;

    internal SetupWindow() {
      using (Stream xaml = Assembly.GetExecutingAssembly()
        .GetManifestResourceStream("SetupWindow")) {
        Window = (Window)XamlReader.Load(xaml);
      }
      destination = Find<TextBox>("Destination");
      printer = Find<CheckBox>("PrinterOption");
      // When the printer can't be skipped, the summary text is replaced and the compatibility note
      // is shown.
      if (!BuildInfo.CanSkipPrinter) {
        Find<TextBlock>("PrinterSummary").Text =
          "Inclui a impressora virtual para salvar documentos de outros programas como PDF.";
        Find<TextBlock>("PrinterCompatibility").Visibility = Visibility.Visible;
      }
      action = Find<Button>("Action");
      cancel = Find<Button>("Cancel");
      footer = Find<TextBlock>("FooterNote");
      error = Find<TextBlock>("OptionError");
      // An empty download URL selects the fixed-version label instead of the online one.
      Find<TextBlock>("VersionLabel").Text = BuildInfo.DownloadUrl.Length > 0 ?
        "Instalador online · Windows x64" : "Versão 1.3.0 · Windows x64";
      destination.Text = Engine.DefaultDirectory;
      // Editing the path clears any shown error and refreshes the free space for the new folder.
      destination.TextChanged += (sender, args) => {
        error.Visibility = Visibility.Collapsed;
        UpdateDiskLabel();
      };
      Find<Button>("Browse").Click += BrowseDirectory;
      action.Click += Apply;
      cancel.Click += (sender, args) => Window.Close();
      // Cancelling Closing while installing stops the title-bar button from abandoning a running
      // install.
      Window.Closing += (sender, args) => args.Cancel = installing;
      Window.PreviewKeyDown += (sender, args) => {
        if (args.Key == Key.Escape && !installing) {
          args.Handled = true;
          Window.Close();
        }
      };
      Window.SourceInitialized += (sender, args) => Native.WindowColors(
        new WindowInteropHelper(Window).Handle);
      Window.Loaded += (sender, args) => FitWindow();
      Window.SizeChanged += (sender, args) => FitSidebar(Window.ActualWidth);
      UpdateDiskLabel();
    }

    /// <summary>
    /// FindName returns null for an unknown name, and a wrong type parameter throws
    /// InvalidCastException.
    /// </summary>
    internal T Find<T>(string name) where T : class {
      return (T)Window.FindName(name);
    }

    internal void FitSidebar(double availableWidth) {
      // At 725 or more the 228-wide sidebar shows with roomy margins; at 700 the column drops to
      // zero and the margins tighten to 23/15.
      bool wide = availableWidth >= 725;
      Find<Border>("Sidebar").Visibility = wide ?
        Visibility.Visible : Visibility.Collapsed;
      Find<ColumnDefinition>("SidebarColumn").Width = new GridLength(wide ? 228 : 0);
      Find<Grid>("MainBody").Margin = wide ?
        new Thickness(32, 26, 32, 20) : new Thickness(23, 15, 23, 10);
      Find<TextBlock>("OptionsSubtitle").Margin = new Thickness(0, 6, 0, wide ? 23 : 14);
    }

    void FitWindow() {
      // Each dimension is clamped to the work area minus 24 but never below its minimum, so a
      // 900-high window on a 768-high work area becomes 744.
      Rect work = SystemParameters.WorkArea;
      Window.Width = Math.Max(Window.MinWidth,
        Math.Min(Window.Width, work.Width - 24));
      Window.Height = Math.Max(Window.MinHeight,
        Math.Min(Window.Height, work.Height - 24));
      FitSidebar(Window.Width);
    }

    void UpdateDiskLabel() {
      // The required size is a fixed byte count; free space is appended only when the folder can
      // be queried, so a bad path simply omits it.
      string text = "Espaço necessário: " + Engine.SizeLabel(346728555L);
      try {
        text += "   ·   Disponível: " + Engine.SizeLabel(
          Engine.AvailableBytes(destination.Text));
      } catch (IOException) {
      } catch (ArgumentException) {
      } catch (UnauthorizedAccessException) {
      }
      Find<TextBlock>("DiskLabel").Text = text;
    }

    void BrowseDirectory(object sender, RoutedEventArgs args) {
      try {
        string path = Native.PickDirectory(
          new WindowInteropHelper(Window).Handle, destination.Text);
        if (path != null) destination.Text = path;
      } catch (COMException) {
        ShowOptionError("Não foi possível abrir o seletor de pastas. Digite o caminho no campo acima.");
      }
    }

    async void Apply(object sender, RoutedEventArgs args) {
      // After a successful install the same button launches the app; during an install, clicks are
      // ignored.
      if (finished) { OpenInstalledApp(); return; }
      if (installing) return;
      string directory;
      try {
        directory = Engine.ValidateDestination(destination.Text);
      } catch (InstallException exception) {
        ShowOptionError(exception.Message);
        destination.Focus();
        return;
      }
      if (Engine.ReaderIsRunning()) {
        ShowOptionError("Salve seus documentos, feche o Up!PDF e clique em Instalar novamente.");
        return;
      }
      // The checkbox is read here on the UI thread because WPF controls can't be touched from the
      // Task.Run worker.
      bool installPrinter = printer.IsChecked == true;
      installing = true;
      SetStage(1);
      action.IsEnabled = cancel.IsEnabled = false;
      action.Content = "Instalando…";
      footer.Text = "Aguarde a conclusão da instalação.";
      TextBlock progress = Find<TextBlock>("ProgressLabel");
      progress.Text = "Preparando os arquivos de instalação.";
      try {
        // Created on the UI thread, Progress<T> posts each worker message back to that thread to
        // set the label.
        Progress<string> progressReporter = new Progress<string>(message =>
          progress.Text = message);
        bool printerWasSet = await Task.Run(() => {
          Engine.Install(directory, installPrinter, progressReporter);
          return installPrinter && Native.HasVirtualPrinter();
        });
        // When the printer can't be skipped and wasn't chosen, the window closes after installing
        // instead of showing the finish pane.
        if (!BuildInfo.CanSkipPrinter && !installPrinter) {
          installing = false;
          Window.Close();
          return;
        }
        installedDirectory = directory;
        finished = true;
        SetStage(2);
        Find<TextBlock>("FinishLabelText").Text =
          "Abra o Up!PDF agora ou use o atalho na área de trabalho." +
          (installPrinter ? printerWasSet ?
            "\nA impressora Up!PDF Print está disponível." :
            "\nA impressora Up!PDF Print ainda não apareceu no Windows." : "");
        action.Content = "_Abrir Up!PDF";
        cancel.Content = "_Concluir";
        footer.Text = "";
      } catch (Win32Exception error) {
        // Windows error 1223 means the operation was cancelled and is shown as a declined
        // administrator prompt; other codes are shown by number.
        Recover(error.NativeErrorCode == 1223 ?
          "O pedido de administrador foi cancelado. Clique em Instalar para tentar novamente." :
          "O Windows não conseguiu iniciar a instalação. Código " +
          error.NativeErrorCode + ".");
      } catch (InstallException error) {
        Recover(error.Message);
      } catch (IOException) {
        Recover("Não foi possível preparar a instalação. Confira o espaço livre e as permissões da pasta.");
      } catch (UnauthorizedAccessException) {
        Recover("Não foi possível preparar a instalação. Confira o espaço livre e as permissões da pasta.");
      } finally {
        // This runs after every outcome, the early close included, so installing is cleared and
        // both buttons are re-enabled.
        installing = false;
        action.IsEnabled = cancel.IsEnabled = true;
        action.Focus();
      }
    }

    /// <summary>
    /// Returns to the options pane with the install button restored, so the user can retry.
    /// </summary>
    void Recover(string message) {
      SetStage(0);
      action.Content = "_Instalar";
      footer.Text = "Para todos os usuários deste computador";
      ShowOptionError(message);
    }

    void ShowOptionError(string message) {
      error.Text = message;
      error.Visibility = Visibility.Visible;
      Find<ScrollViewer>("MainScroll").ScrollToEnd();
    }

    void OpenInstalledApp() {
      try {
        // The window closes only if the shell starts UpPDF.exe; otherwise a launch error appears
        // and the window stays open.
        Process.Start(new ProcessStartInfo(
          System.IO.Path.Combine(installedDirectory, "UpPDF.exe")) { UseShellExecute = true });
        Window.Close();
      } catch (Win32Exception) {
        TextBlock launchError = Find<TextBlock>("LaunchError");
        launchError.Text = "O Windows não conseguiu abrir o Up!PDF. Tente pelo menu Iniciar.";
        launchError.Visibility = Visibility.Visible;
      }
    }

    /// <summary>
    /// Stage 0 is options, 1 is progress and 2 is finish. Only the matching pane shows, and the
    /// current step gets the tint and accent label. Dots up to and including it are filled, so
    /// stage 1 fills the Configure and Install dots.
    /// </summary>
    internal void SetStage(int current) {
      Find<StackPanel>("OptionsPane").Visibility =
        current == 0 ? Visibility.Visible : Visibility.Collapsed;
      Find<StackPanel>("ProgressPane").Visibility =
        current == 1 ? Visibility.Visible : Visibility.Collapsed;
      Find<StackPanel>("FinishPane").Visibility =
        current == 2 ? Visibility.Visible : Visibility.Collapsed;
      string[] names = { "Configure", "Install", "Finish" };
      Brush tint = (Brush)Window.Resources["AccentTint"];
      Brush accent = (Brush)Window.Resources["Accent"];
      Brush muted = (Brush)Window.Resources["Muted"];
      for (int index = 0; index < names.Length; index++) {
        Find<Border>(names[index] + "Step").Background =
          index == current ? tint : Brushes.Transparent;
        Find<TextBlock>(names[index] + "Label").Foreground =
          index == current ? accent : muted;
        Find<Ellipse>(names[index] + "Dot").Fill =
          index <= current ? accent : muted;
      }
      Find<ScrollViewer>("MainScroll").ScrollToTop();
    }
  }
}
