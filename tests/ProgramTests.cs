/*
 * Runs Program.Main in this process as a user would, with the console swapped for string writers,
 * against the sample farm that the "Farm" collection's fixture builds. One test backs up the root
 * web with its versions and checks every written file; the other clears SHAREPOINT_CONFIGDB and
 * checks the exit code and error.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SOLVEREN.Tests
{
  /// <summary>
  /// The start, as a user runs it.
  /// </summary>
  [Collection("Farm")]
  public class ProgramTests
  {
    /// <summary>
    /// Runs the program with standard input at its end.
    /// </summary>
    /// <returns>The exit code, standard output and standard error.</returns>
    private static (int, string, string) Run(params string[] args)
    {
      StringWriter output = new StringWriter();
      StringWriter error = new StringWriter();
      TextWriter stdout = Console.Out;
      TextWriter stderr = Console.Error;
      // Standard input is empty, so any read from it ends at once instead of waiting for a user.
      Console.SetIn(TextReader.Null);
      Console.SetOut(output);
      Console.SetError(error);
      try
      {
        // Both writers are read inside the try, before the real console is put back.
        return (Program.Main(args), output.ToString(), error.ToString());
      }
      finally
      {
        // Restored in finally so that a Main that throws doesn't leave later tests writing into
        // these writers.
        Console.SetOut(stdout);
        Console.SetError(stderr);
      }
    }

    [Fact]
    public void Backup_WritesTheFilesAndTheirVersionsIntoTheFolder()
    {
      // A new folder each run, so an earlier run's files can't be counted.
      string dir = Path.Combine(Path.GetTempPath(), "backup-" + Guid.NewGuid().ToString("N"));
      try
      {
        (int exit, string output, string error) = Run("backup", "http://localhost/", dir, "-versions");
        Assert.Equal((0, ""), (exit, error));
        Assert.Contains("Files: 4", output);
        // 156 is the sum of the seven contents listed below, all ASCII: 12 + 16 + 21 + 21 + 18 +
        // 17 + 51.
        Assert.Contains("Backed up 4 files, 3 versions, 156 bytes", output);
        // Ordinal sort keeps the order independent of culture; each older version sits beside its
        // file with the label appended, under folders named for its web path.
        Assert.Equal(new[]
        {
          "Projects/Design Review/Shared Documents/Notes.txt: Notes, draft",
          "Projects/Design Review/Shared Documents/Notes.txt.1.0: Notes, published",
          "Projects/Shared Documents/Budget.xlsx: Budget 2026, approved",
          "Projects/Shared Documents/Budget.xlsx.1.0: Budget 2026, proposal",
          "Shared Documents/Plan.docx: Plan, second draft",
          "Shared Documents/Plan.docx.1.0: Plan, first draft",
          "default.aspx: <html><body>Welcome to the home site</body></html>\n",
        }, Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
          .Select(f => Path.GetRelativePath(dir, f) + ": " + File.ReadAllText(f)));
      }
      finally
      {
        if (Directory.Exists(dir))
          Directory.Delete(dir, true);
      }
    }

    [Fact]
    public void ACommandWithNoFarm_ExitsWithTheMessage()
    {
      // The fixture set this variable for the whole collection, so it is put back in finally for
      // the tests after this one.
      string farm = Environment.GetEnvironmentVariable("SHAREPOINT_CONFIGDB");
      Environment.SetEnvironmentVariable("SHAREPOINT_CONFIGDB", null);
      try
      {
        (int exit, string output, string error) = Run("structure");
        Assert.Equal(1, exit);
        Assert.Contains("SharePoint object is null", error);
      }
      finally
      {
        Environment.SetEnvironmentVariable("SHAREPOINT_CONFIGDB", farm);
      }
    }
  }
}
