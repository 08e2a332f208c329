/*
 * Checks that the embedded "SetupWindow" XAML declares every element and brush the wizard looks
 * up. Each element becomes "name:type", using `x:Name` or `x:Key`. The test passes when all
 * expected pairs are present, and extra elements are allowed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace UpPdf.Setup {
  public class WindowTests {
    [Fact]
    public void WindowHoldsEveryElementTheWizardFindsAndItsBrushes() {
      XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
      XDocument xaml = XDocument.Load(
        typeof(Engine).Assembly.GetManifestResourceStream("SetupWindow"));
      // An element with neither attribute adds just ":Type", which matches no expected entry.
      HashSet<string> found = new HashSet<string>(xaml.Descendants().Select(element =>
        (string)(element.Attribute(x + "Name") ?? element.Attribute(x + "Key")) + ":" +
        element.Name.LocalName));
      List<string> expected = ("Destination:TextBox PrinterOption:CheckBox " +
        "PrinterSummary:TextBlock PrinterCompatibility:TextBlock Action:Button Cancel:Button " +
        "FooterNote:TextBlock OptionError:TextBlock VersionLabel:TextBlock Browse:Button " +
        "Sidebar:Border SidebarColumn:ColumnDefinition MainBody:Grid OptionsSubtitle:TextBlock " +
        "DiskLabel:TextBlock ProgressLabel:TextBlock FinishLabelText:TextBlock " +
        "MainScroll:ScrollViewer LaunchError:TextBlock OptionsPane:StackPanel " +
        "ProgressPane:StackPanel FinishPane:StackPanel Accent:SolidColorBrush " +
        "AccentTint:SolidColorBrush Muted:SolidColorBrush").Split(' ').ToList();
      // SetStage builds these names from its three stages.
      foreach (string stage in new[] { "Configure", "Install", "Finish" })
        expected.AddRange(new[] {
          stage + "Step:Border", stage + "Label:TextBlock", stage + "Dot:Ellipse" });
      // `found` is the superset, so only missing expected pairs fail the test.
      Assert.Subset(found, new HashSet<string>(expected));
    }
  }
}
