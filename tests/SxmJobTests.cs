/*
 * Tests the command-line deploy of sxm add-on files against the crm.db database, using inherited
 * helpers to write files, run the tool, read single values and check both the printed output and
 * the DynaParams rows. Deploy writes one file per version and always passes /dbupdate yes and
 * /addon_list. Repeated calls in one test therefore act on the same database, and each later call
 * sees what the earlier ones installed. The last theory calls GetAddonStatus directly, with addons
 * built from the same XML template.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DynaILib;
using DynaUtils;
using Xunit;

namespace Tordezo.Tools.NetworkUtils.Tests
{
  public class SxmJobTests : JobTest
  {
    /// <summary>
    /// The version goes in through string Replace rather than string.Format, because Format would
    /// read the GUID's literal braces as format items.
    /// </summary>
    private const string AddonXml = "<Addon ID=\"{6F9619FF-8B86-D011-B42D-00C04FC964FF}\" Name=\"Sales\" Version=\"{0}\"/>";

    private string Deploy(string version, string language = "en_US.UTF-8")
    {
      // The version is part of the file name, so "1.0" writes sales1.0.sxm and each version gets
      // its own file.
      string file = WriteFile("sales" + version + ".sxm", AddonXml.Replace("{0}", version));
      return RunIn(language, "/dbupdate", "yes", "/deploysxm", file, "/addon_list", "/connectionstring", "Data Source=crm.db");
    }

    private string Param(string name)
    {
      return Scalar("crm.db", "SELECT ParamValue FROM DynaParams WHERE ParamName = '" + name + "'");
    }

    [Fact]
    public void DeployInstallsAndListsTheAddonAndRenewsTheCatalogMarkers()
    {
      // A culture whose time separator is '.' must not change the stored dates.
      string output = Deploy("1.0", "fi_FI.UTF-8");
      Assert.Contains("SXM installation successfull", output);
      string users = Param("LastCommitUsers");
      // The views marker must equal the users marker followed by the LastCommit value.
      Assert.Equal(users + Param("LastCommit"), Param("LastCommitViewsRefresh"));
      // The "B" format requires a GUID wrapped in braces.
      Assert.True(Guid.TryParseExact(users, "B", out _), users);
      Assert.Equal("Admin", Param("LastCommitUsersBy"));
      Assert.Equal("Admin", Param("LastCommitBy"));
      // Colons are required here even though this run used the fi_FI culture.
      Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", Param("LastCommitUsersDate"));
      Assert.Equal(Param("LastCommitUsersDate"), Param("LastCommitDate"));
      Assert.Equal(Param("LastCommitUsersDate"), Param("LastCommitDataObjects"));

      output = Deploy("1.0");
      Assert.Contains("Sales (1.0)", output);
      Assert.Contains("This version of the sxm is already installed in this database", output);
      // Redeploying the same version is refused as already installed, yet LastCommitUsers still
      // gets a new value.
      Assert.NotEqual(users, Param("LastCommitUsers"));
    }

    [Fact]
    public void OnlyANewerVersionReplacesTheInstalledOne()
    {
      Deploy("1.0");
      Assert.Contains("A higher version of the sxm is already installed in this database", Deploy("0.9"));
      Assert.Contains("SXM installation successfull", Deploy("1.1"));

      // "1.x" is not a readable version, so the deploy fails and the Addons row keeps 1.1.
      string output = Deploy("1.x");
      Assert.Contains("Unable to determine addon installed status in this database", output);
      Assert.Contains("SXM installation failed", output);
      Assert.Equal("1.1", Scalar("crm.db", "SELECT Version FROM Addons"));
    }

    [Theory]
    [InlineData("/deploysxm", "missing.sxm", "deploysxm failed: the sxm file path provided is not valid")]
    [InlineData("/deploysxm", "", "deploysxm failed: a sxm file path is required")]
    [InlineData("/deploypkg", "missing.pkg", "deploypkg failed: the pkg file path provided is not valid")]
    [InlineData("/deploypkg", "", "deploypkg failed: a pkg file path is required")]
    public void MissingOrEmptyFilePathIsRefused(string deploySwitch, string path, string message)
    {
      Assert.Contains(message, Run("/dbupdate", "yes", "/connectionstring", "Data Source=crm.db", deploySwitch, path));
    }

    /// <summary>
    /// An empty class is enough here, since List&lt;IAddon&gt; supplies what IAddons needs, and a
    /// plain list can then be passed as the installed set.
    /// </summary>
    private class AddonList : List<IAddon>, IAddons
    {
    }

    private static IAddon Addon(string version)
    {
      return Utils.GetAddonFromData(Encoding.UTF8.GetBytes(AddonXml.Replace("{0}", version)));
    }

    /// <summary>
    /// Parts are compared as numbers, so "1.01" matches "1.1" and "1.10" is newer than "1.9". An
    /// extra part makes "2.1.1" newer than "2.1", and a null installed version leaves the list
    /// empty.
    /// </summary>
    [Theory]
    [InlineData("1.0", null, "asNotInstalled")]
    [InlineData("1.0", "1.0", "asInstalledSameVersion")]
    [InlineData("1.01", "1.1", "asInstalledSameVersion")]
    [InlineData("1.10", "1.9", "asInstalledLowerVersion")]
    [InlineData("0.9", "1.0", "asInstalledHigherVersion")]
    [InlineData("2.1.1", "2.1", "asInstalledLowerVersion")]
    [InlineData("2.1", "2.1.1", "asInstalledHigherVersion")]
    [InlineData("1.x", "1.0", "asUnknown")]
    public void AddonStatusComparesVersionsPartByPart(string version, string installedVersion, string status)
    {
      AddonList installed = new AddonList();
      if (installedVersion != null) installed.Add(Addon(installedVersion));
      Assert.Equal(status, new TordezoFramework().GetAddonStatus(Addon(version), installed).ToString());
    }
  }
}
