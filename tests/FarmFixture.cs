using System;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

namespace SOLVEREN.Tests
{
  /// <summary>
  /// The sample farm of stubs/farm, built in a temporary folder, with SHAREPOINT_CONFIGDB and
  /// SHAREPOINT_HIVE pointing at it.
  /// </summary>
  public sealed class FarmFixture : IDisposable
  {
    public static readonly string Scripts = Path.Combine(AppContext.BaseDirectory, "farm");
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "farm-" + Guid.NewGuid().ToString("N"));

    public FarmFixture()
    {
      Build(Folder);
      Environment.SetEnvironmentVariable("SHAREPOINT_CONFIGDB", "Data Source=" + Path.Combine(Folder, "config.db"));
      Environment.SetEnvironmentVariable("SHAREPOINT_HIVE", Path.Combine(Scripts, "hive"));
    }

    /// <summary>
    /// Runs the farm's scripts into folder, as the README's command does with sqlite3.
    /// </summary>
    public static void Build(string folder)
    {
      Directory.CreateDirectory(folder);
      Run(Path.Combine(folder, "config.db"), "config.sql");
      Run(Path.Combine(folder, "content1.db"), "content.sql", "content1.sql");
      Run(Path.Combine(folder, "content2.db"), "content.sql", "content2.sql");
    }

    private static void Run(string database, params string[] scripts)
    {
      using (SqliteConnection connection = new SqliteConnection("Data Source=" + database + ";Pooling=False"))
      {
        connection.Open();
        foreach (string script in scripts)
        {
          using (SqliteCommand command = new SqliteCommand(File.ReadAllText(Path.Combine(Scripts, script)), connection))
          {
            command.ExecuteNonQuery();
          }
        }
      }
    }

    public void Dispose()
    {
      SqliteConnection.ClearAllPools();
      Directory.Delete(Folder, true);
    }
  }

  /// <summary>
  /// The farm's settings are the process's: its tests don't run at the same time.
  /// </summary>
  [CollectionDefinition("Farm")]
  public class FarmCollection : ICollectionFixture<FarmFixture>
  {
  }
}
