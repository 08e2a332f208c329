/*
 * Windows interop for the setup window: caption coloring through DWM, a folder picker through the
 * shell's `IFileOpenDialog` COM object, and a printer existence check through winspool. The COM
 * interfaces are declared by hand, and calls go by slot position, so each method must sit at its
 * vtable index.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UpPdf.Setup {
  static class Native {
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHCreateItemFromParsingName(string path, IntPtr context, ref Guid type,
      out IShellItem item);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
    static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv")]
    static extern bool ClosePrinter(IntPtr printer);

    /// <summary>
    /// Creating this class creates the COM object; casting it to `IFileOpenDialog` queries for that
    /// interface.
    /// </summary>
    [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
    class FileOpenDialog {
    }

    // Slots that are never called keep their order, without parameters.
    [ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"),
      InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFileOpenDialog {
      /// <summary>
      /// With `PreserveSig`, a cancel comes back as an HRESULT instead of an exception, which
      /// `PickDirectory` relies on.
      /// </summary>
      [PreserveSig] int Show(IntPtr owner);
      void SetFileTypes();
      void SetFileTypeIndex();
      void GetFileTypeIndex();
      void Advise();
      void Unadvise();
      void SetOptions(uint options);
      void GetOptions();
      void SetDefaultFolder();
      void SetFolder(IShellItem folder);
      void GetFolder();
      void GetCurrentSelection();
      void SetFileName();
      void GetFileName();
      void SetTitle();
      void SetOkButtonLabel();
      void SetFileNameLabel();
      IShellItem GetResult();
    }

    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
      InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItem {
      /// <summary>
      /// Only `GetDisplayName` is called; these two entries keep it in the third slot.
      /// </summary>
      void BindToHandler();
      void GetParent();
      [return: MarshalAs(UnmanagedType.LPWStr)] string GetDisplayName(uint kind);
    }

    internal static void WindowColors(IntPtr window) {
      // DWMWA_CAPTION_COLOR (35) takes the window's background as 0x00BBGGRR; older Windows
      // refuses it, which is harmless.
      int color = 0x00FAF7F5;
      DwmSetWindowAttribute(window, 35, ref color, sizeof(int));
    }

    internal static string PickDirectory(IntPtr owner, string initial) {
      IFileOpenDialog dialog = (IFileOpenDialog)new FileOpenDialog();
      dialog.SetOptions(0x20 | 0x40); // FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM
      // The start folder is set only when it exists. `PreserveSig = false` turns a parsing failure
      // into an exception.
      if (Directory.Exists(initial)) {
        Guid type = typeof(IShellItem).GUID;
        IShellItem folder;
        SHCreateItemFromParsingName(initial, IntPtr.Zero, ref type, out folder);
        dialog.SetFolder(folder);
      }
      int result = dialog.Show(owner);
      // ERROR_CANCELLED as an HRESULT: the user closed the picker.
      if (result == unchecked((int)0x800704C7)) return null;
      // Success passes through; any other failure HRESULT throws.
      Marshal.ThrowExceptionForHR(result);
      return dialog.GetResult().GetDisplayName(0x80058000); // SIGDN_FILESYSPATH
    }

    /// <summary>
    /// Any failure of `OpenPrinter` counts as no printer. On success, the handle is only used to
    /// prove the name exists and is closed at once.
    /// </summary>
    internal static bool HasVirtualPrinter() {
      IntPtr printer;
      if (!OpenPrinter(Engine.PrinterName, out printer, IntPtr.Zero)) return false;
      ClosePrinter(printer);
      return true;
    }
  }
}
