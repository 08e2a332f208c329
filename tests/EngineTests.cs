/*
 * Tests path validation and size formatting in `Engine`.
 */
using System.Globalization;
using System.Threading;
using Xunit;

namespace UpPdf.Setup {
  public class EngineTests {
    [Fact]
    public void ValidateDestinationTrimsAndRefusesEmptyOrPartialPaths() {
      Assert.Equal("/tmp/Up PDF", Engine.ValidateDestination("  /tmp/x/../Up PDF "));
      // " " trims to empty, "pasta" is relative, and the embedded NUL makes the path APIs throw;
      // all three become `InstallException`.
      foreach (string text in new[] { " ", "pasta", "/tmp/a\0b" })
        Assert.Throws<InstallException>(() => Engine.ValidateDestination(text));
    }

    [Fact]
    public void SizeLabelStepsBy1024WithOneDecimal() {
      // pt-BR sets a comma as the decimal separator.
      Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("pt-BR");
      Assert.Equal("512,0 bytes", Engine.SizeLabel(512));
      Assert.Equal("1,5 KB", Engine.SizeLabel(1536));
      // 346728555 / 1048576 ≈ 330.67, shown as 330,7.
      Assert.Equal("330,7 MB", Engine.SizeLabel(346728555));
      Assert.Equal("2048,0 GB", Engine.SizeLabel(2L << 40));
    }
  }
}
