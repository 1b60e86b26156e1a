/*
 * Tests the connection-list switches /con_add, /con_list and /con_remove by running the program as
 * a separate process through JobTest.Run and checking what it prints. Two tests also read the
 * stored list back through a fresh ConfigFile, to check that passwords survive the round trip.
 * Every test starts from an empty list, because JobTest moves any existing file aside and restores
 * it afterwards.
 */
using System.IO;
using Xunit;

namespace Tordezo.Tools.NetworkUtils.Tests
{
  public class ConfigJobTests : JobTest
  {
    [Fact]
    public void AddedEntryIsListedAndItsPasswordIsStoredEncrypted()
    {
      Assert.Contains("New connection info added successfully", Run("/con_add", "Data Source=crm.db", "/name", "Sales", "/username", "admin", "/password", "pass word"));
      Assert.Contains("[1] Sales", Run("/con_list"));
      // The password must not appear as plain text in the file, yet reading the file back through
      // ConfigFile must still give it.
      Assert.DoesNotContain("pass word", File.ReadAllText(ConfigPath));

      ConfigFile config = new ConfigFile();
      config.OpenConfig();
      Assert.Equal("admin", config[0].Username);
      Assert.Equal("pass word", config[0].Password);
    }

    [Fact]
    public void EveryStoredPasswordReadsBackEqual()
    {
      // The salt is random, so enough entries are written that a salt of the wrong length shows.
      ConfigFile config = new ConfigFile();
      for (int i = 0; i < 30; i++) config.AddConfig("Data Source=crm.db", string.Empty, "admin", "password" + i);

      // A second instance reads the entries back through OpenConfig, rather than reusing the
      // instance that wrote them.
      ConfigFile reread = new ConfigFile();
      reread.OpenConfig();
      for (int i = 0; i < 30; i++) Assert.Equal("password" + i, reread[i].Password);
    }

    [Fact]
    public void RemovedEntryLeavesTheOthersRenumbered()
    {
      Run("/con_add", "Data Source=a.db", "/name", "First");
      Run("/con_add", "Data Source=b.db", "/name", "Second");
      // Indexes start at 1. After entry 1 is removed, the remaining entry is listed as [1].
      Assert.Contains("Connection info removed successfully", Run("/con_remove", "1"));

      string list = Run("/con_list");
      Assert.Contains("[1] Second", list);
      Assert.DoesNotContain("First", list);
    }

    [Fact]
    public void RepeatedSwitchKeepsTheLaterOne()
    {
      // The switch is given twice, but only b.db is listed, so one entry is added, with the later
      // value.
      Run("/con_add", "Data Source=a.db", "/con_add", "Data Source=b.db");

      string list = Run("/con_list");
      // An entry added without /name is listed under its connection string.
      Assert.Contains("[1] Data Source=b.db", list);
      Assert.DoesNotContain("a.db", list);
    }

    [Theory]
    [InlineData("/con_list", "There are no connections configured")]
    [InlineData("/con_add", "con_add failed: You must specify a connection string")]
    [InlineData("/con_remove", "con_remove failed: You must specify a config index")]
    [InlineData("/con_remove x", "con_remove failed: The index specified is not a valid number")]
    [InlineData("/con_remove 0", "con_remove failed: the specified index is out of bound")]
    [InlineData("/con_remove 1", "con_remove failed: the specified index is out of bound")]
    public void EmptyListAnswersWithItsMessage(string commandLine, string message)
    {
      // The command line is split on spaces, so "/con_remove x" becomes two arguments. Every case
      // runs against the empty list, so index 1 is as out of bound as index 0.
      Assert.Contains(message, Run(commandLine.Split(' ')));
    }
  }
}
