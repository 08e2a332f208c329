/*
 * Installer failure carrying its message and an exit code, 1 unless given.
 */
using System;

namespace UpPdf.Setup {
  sealed class InstallException : Exception {
    internal int ExitCode { get; private set; }
    internal InstallException(string message, int exitCode = 1) : base(message) {
      ExitCode = exitCode;
    }
  }
}
