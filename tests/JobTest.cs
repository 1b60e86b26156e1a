using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Xunit;

// The connection list lives at one fixed path, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tordezo.Tools.NetworkUtils.Tests
{
  /// <summary>
  /// Runs the program as a user does, in a temporary folder of its own. Each test starts with no
  /// connection list and puts back the file that was there before.
  /// </summary>
  public abstract class JobTest : IDisposable
  {
    protected static readonly string ConfigPath = (string)typeof(ConfigFile).GetProperty("ConfigPath", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(new ConfigFile());
    protected readonly string Folder = Directory.CreateTempSubdirectory("networkutils").FullName;
    private readonly byte[] _savedConfig;

    protected JobTest()
    {
      if (File.Exists(ConfigPath))
      {
        _savedConfig = File.ReadAllBytes(ConfigPath);
        File.Delete(ConfigPath);
      }
    }

    public void Dispose()
    {
      if (_savedConfig != null) File.WriteAllBytes(ConfigPath, _savedConfig);
      else File.Delete(ConfigPath);
      Directory.Delete(Folder, true);
    }

    protected string Run(params string[] args)
    {
      return RunIn("en_US.UTF-8", args);
    }

    /// <summary>Runs with LANG set to language, with no standard input, and gives all it printed.</summary>
    protected string RunIn(string language, params string[] args)
    {
      ProcessStartInfo start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
      {
        WorkingDirectory = Folder,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
      };
      start.Environment["LANG"] = language;
      start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "NetworkUtils.dll"));
      foreach (string arg in args) start.ArgumentList.Add(arg);
      using (Process process = Process.Start(start))
      {
        process.StandardInput.Close();
        Task<string> errors = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd() + errors.Result;
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output);
        return output;
      }
    }

    protected string WriteFile(string name, string text)
    {
      File.WriteAllText(Path.Combine(Folder, name), text);
      return name;
    }

    /// <summary>The first value that sql selects from the database file, "" for none.</summary>
    protected string Scalar(string database, string sql)
    {
      using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(Folder, database) + ";Pooling=False"))
      {
        connection.Open();
        using (SqliteCommand command = connection.CreateCommand())
        {
          command.CommandText = sql;
          return Convert.ToString(command.ExecuteScalar());
        }
      }
    }
  }
}
