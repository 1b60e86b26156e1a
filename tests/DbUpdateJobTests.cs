/*
 * Tests the /dbupdate switch, which decides what happens when a database opened by a run is not up
 * to date. In the stub CDatabase, a database is up to date when its three tables and a DBVersion
 * row of at least 1 exist.
 */
using Xunit;

namespace Tordezo.Tools.NetworkUtils.Tests
{
  public class DbUpdateJobTests : JobTest
  {
    [Fact]
    public void YesUpdatesANewDatabaseOnce()
    {
      string output = Run("/dbupdate", "yes", "/connectionstring", "Data Source=crm.db");
      Assert.Contains("This database is not up to date", output);
      Assert.Contains("Updating database...", output);
      Assert.Contains("Process completed", output);
      // "1" is CDatabase.Version, written by the update.
      Assert.Equal("1", Scalar("crm.db", "SELECT ParamValue FROM DynaParams WHERE ParamName = 'DBVersion'"));

      // The second run finds crm.db already at version 1, so it reports no update.
      output = Run("/dbupdate", "yes", "/connectionstring", "Data Source=crm.db");
      Assert.DoesNotContain("not up to date", output);
      Assert.Contains("Process completed", output);
    }

    [Fact]
    public void DeclinedUpdateAndFailedConnectionAreToldApart()
    {
      Run("/con_add", "Data Source=new.db");

      // Two connections are tried: the saved new.db, whose update is declined, and the custom one,
      // whose folder does not exist, so opening it fails.
      string output = Run("/dbupdate", "no", "/connectionstring", "Data Source=missing/crm.db");
      Assert.Contains("Update cancelled by user", output);
      Assert.Contains("An unexpected error occured", output);
      Assert.Contains("Database connection failed on Custom Connection", output);
      Assert.Contains("Process completed", output);
      // A declined update returns before any table is created, so new.db stays empty.
      Assert.Equal("0", Scalar("new.db", "SELECT COUNT(*) FROM sqlite_master"));
    }

    [Theory]
    [InlineData("maybe", "Invalid dbupdate mode specified, defaulting to 'ask'")]
    [InlineData("", "No dbupdate mode specified, defaulting to 'ask'")]
    public void UnknownOrEmptyModeFallsBackToAsk(string mode, string message)
    {
      // Brings crm.db to version 1 first, so the run under test meets an up-to-date database.
      Run("/dbupdate", "yes", "/connectionstring", "Data Source=crm.db");

      // The switch order is reversed here. An empty mode reaches the program as an empty argument.
      string output = Run("/connectionstring", "Data Source=crm.db", "/dbupdate", mode);
      Assert.Contains(message, output);
      Assert.Contains("Process completed", output);
    }
  }
}
