/*
 * Tests /deploypkg. Each case writes a package file into the test folder and runs the program
 * against crm.db with /dbupdate yes. It then reads the PackageComponents table to see which
 * components were written or deleted. The package has six components of six types, one of them
 * nested under the Binary one.
 */
using System.Collections.Generic;
using Xunit;

namespace Tordezo.Tools.NetworkUtils.Tests
{
  public class PkgJobTests : JobTest
  {
    /// <summary>
    /// Sales records sits under Sales library. Only the Binary component carries the three path
    /// tokens that /binarypath replaces.
    /// </summary>
    private const string Package = @"<Package Version=""1.0"" Signature=""signed"">
  <Name><Text Culture=""en-US"">Sales tools</Text><Text Culture=""fr-FR"">Outils de vente</Text></Name>
  <Component Type=""Binary"" Description=""Sales library"" InstallPath=""$app_path\bin;$data_path;$doc_path"">
    <Component Type=""Record"" Description=""Sales records"" InstallPath=""$app_path\records"" />
  </Component>
  <Component Type=""Addon"" Description=""Sales addon"" />
  <Component Type=""Autotask"" Description=""Sales task"" />
  <Component Type=""Bootstrap"" Description=""Sales bootstrap"" />
  <Component Type=""Outlook"" Description=""Sales mail"" />
</Package>";

    private string[] Args(string package, params string[] switches)
    {
      // /dbupdate yes creates the tables of a fresh crm.db without a prompt that the closed
      // standard input could not answer.
      List<string> args = new List<string> { "/dbupdate", "yes", "/deploypkg", WriteFile("sales.pkg", package), "/connectionstring", "Data Source=crm.db" };
      args.AddRange(switches);
      return args.ToArray();
    }

    private string Installed()
    {
      // Descriptions are sorted and joined by commas. With no rows group_concat gives NULL, which
      // Scalar turns into an empty string.
      return Scalar("crm.db", "SELECT group_concat(Description, ',') FROM (SELECT Description FROM PackageComponents ORDER BY Description)");
    }

    [Fact]
    public void SignedPackageInstallsEveryComponentAndUninstallRemovesThem()
    {
      // Under fr_FR the package name is taken from the fr-FR Text element.
      string output = RunIn("fr_FR.UTF-8", Args(Package));
      Assert.Contains("Installing package 'Outils de vente' (1.0) ...", output);
      // The nested component is processed too, and reports 100%.
      Assert.Contains("Component 'Sales records' (install) progress: 100%", output);
      Assert.Contains("Package installation successfull", output);
      Assert.Equal("Sales addon,Sales bootstrap,Sales library,Sales mail,Sales records,Sales task", Installed());

      // Running the same package with /globalaction uninstall deletes every row it wrote.
      Assert.Contains("Component 'Sales records' (uninstall) progress: 100%", Run(Args(Package, "/globalaction", "uninstall")));
      Assert.Equal(string.Empty, Installed());
    }

    /// <summary>
    /// The second case expects Sales bootstrap as well as Sales records, so a record action also
    /// installs the Bootstrap component under nochange. The third shows that an invalid global
    /// action keeps the default action, which installs everything but the add-on here.
    /// </summary>
    [Theory]
    [InlineData("/globalaction nochange /binaryaction install", "Sales library", "Package installation successfull")]
    [InlineData("/globalaction nochange /recordaction install", "Sales bootstrap,Sales records", "Package installation successfull")]
    [InlineData("/globalaction everything /addonaction nochange", "Sales bootstrap,Sales library,Sales mail,Sales records,Sales task", "Invalid globalaction specified, keeping the default action")]
    public void TypeActionsOverrideTheGlobalAction(string switches, string installed, string message)
    {
      Assert.Contains(message, Run(Args(Package, switches.Split(' '))));
      Assert.Equal(installed, Installed());
    }

    [Fact]
    public void BinaryPathReplacesPathTokensInBinaryComponentsOnly()
    {
      // Expects every $app_path, $data_path and $doc_path in the Binary component to become
      // custom, while the nested Record component keeps its token.
      Run(Args(Package, "/binarypath", "custom"));
      Assert.Equal(@"custom\bin;custom;custom", Scalar("crm.db", "SELECT InstallPath FROM PackageComponents WHERE Description = 'Sales library'"));
      Assert.Equal(@"$app_path\records", Scalar("crm.db", "SELECT InstallPath FROM PackageComponents WHERE Description = 'Sales records'"));
    }

    [Fact]
    public void UnsignedPackageIsRefused()
    {
      // Removing the Signature attribute makes Package.Signed false, so the run refuses the
      // package and installs nothing.
      string output = Run(Args(Package.Replace(@" Signature=""signed""", string.Empty)));
      Assert.Contains("installpkg failed: Cannot install an unsigned package, please sign it first and retry", output);
      Assert.Contains("Package installation failed", output);
      Assert.Equal(string.Empty, Installed());
    }
  }
}
