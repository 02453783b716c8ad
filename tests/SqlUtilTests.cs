/*
 * Runs SqlUtil's jobs against the sample farm that FarmFixture builds and checks each result
 * against that farm's known contents: the web tree, counts, users, file listings, versions and
 * file content. Listings write into a bounded BlockingQueue; Listed runs a listing to its end,
 * closes the queue and drains it into a list. SqlUtil.PauseExecution is static, so its test always
 * clears it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SOLVEREN.Tests
{
  /// <summary>
  /// SqlUtil's jobs on the sample farm, one test a job, then the rules that they rest on.
  /// </summary>
  [Collection("Farm")]
  public class SqlUtilTests
  {
    /// <summary>
    /// The root web; its trailing slash is one of the URL forms that the parsing test covers.
    /// </summary>
    private const string Root = "http://localhost/";

    /// <summary>
    /// The files that a listing queues, in their order.
    /// </summary>
    private static List<FileMetadataSql> Listed(Action<string, BlockingQueue<FileMetadataSql>, DateTime?> listing, string url)
    {
      // The listing runs to its end on this thread before any file is taken, so the capacity must
      // have room for all it queues; the root queues four.
      BlockingQueue<FileMetadataSql> queue = new BlockingQueue<FileMetadataSql>(100);
      // No date, so every file is listed.
      listing(url, queue, null);
      // Closing the queue lets TryDequeue return false once it is empty, which ends the loop
      // below.
      queue.CompleteAdding();
      List<FileMetadataSql> files = new List<FileMetadataSql>();
      FileMetadataSql file;
      while (queue.TryDequeue(out file))
        files.Add(file);
      return files;
    }

    [Fact]
    public void GetWebStructure_DisplaysAndWritesTheTreeOfTheFarm()
    {
      StringWriter display = new StringWriter();
      TextWriter console = Console.Out;
      Console.SetOut(display);
      uint sites;
      uint webs;
      try
      {
        SqlUtil.GetWebStructure(true, out sites, out webs);
      }
      finally
      {
        Console.SetOut(console);
      }
      // Two sites, localhost and sites/team, and four webs: Home, Projects, Design Review and
      // Team.
      Assert.Equal(new uint[] { 2, 4 }, new uint[] { sites, webs });
      foreach (string line in new[] { "Web App: Intranet", "  Site: [http://localhost]", "    Web: Home, [http://localhost]",
        "    Web: Projects, [http://localhost/Projects]", "    Web: Design Review, [http://localhost/Projects/Design Review]",
        "  Site: [http://localhost/sites/team]", "    Web: Team, [http://localhost/sites/team]" })
        Assert.Contains(line, display.ToString());

      MemoryStream expected = new MemoryStream();
      using (BinaryWriter writer = new BinaryWriter(expected, Encoding.Unicode))
      {
        // The binary form per entry: a uint level (0 web application, 1 site, 2 web), a zero uint,
        // then the title and the URL, each ending in a null char, in UTF-16.
        foreach (var entry in new[] { (0u, "Intranet", ""), (1u, "", "http://localhost"), (2u, "Home", "http://localhost"),
          (2u, "Projects", "http://localhost/Projects"), (2u, "Design Review", "http://localhost/Projects/Design Review"),
          (1u, "", "http://localhost/sites/team"), (2u, "Team", "http://localhost/sites/team") })
        {
          writer.Write(entry.Item1);
          writer.Write(0u);
          writer.Write((entry.Item2 + "\0" + entry.Item3 + "\0").ToCharArray());
        }
      }
      // The same call without display gives the stream and sets the counts again.
      Assert.Equal(expected.ToArray(), SqlUtil.GetWebStructure(false, out sites, out webs).ToArray());
      Assert.Equal(new uint[] { 2, 4 }, new uint[] { sites, webs });
    }

    [Fact]
    public void GetWebStructureStats_CountsWebApplicationsAndSiteCollections()
    {
      int webApps;
      int siteCollections;
      SqlUtil.GetWebStructureStats(out webApps, out siteCollections);
      Assert.Equal(new[] { 1, 2 }, new[] { webApps, siteCollections });
    }

    [Fact]
    public void GetShpUsers_ListsTheUsersOfEveryContentDatabaseOnce()
    {
      // ToDictionary throws on a repeated login, so a user listed by both content databases would
      // fail the test; the claims login carol has an empty SID.
      Dictionary<string, string> users = SqlUtil.GetShpUsers().ToDictionary(u => u.Login, u => u.Sid);
      Assert.Equal(new Dictionary<string, string>
      {
        { @"EXAMPLE\alice", "S-1-5-21-1004336348-1177238915-682003330-1001" },
        { @"EXAMPLE\bob", "S-1-5-21-1004336348-1177238915-682003330-1002" },
        { "i:0#.f|membership|carol", "" },
        { @"EXAMPLE\dave", "S-1-5-21-1004336348-1177238915-682003330-1004" },
      }, users);
    }

    [Fact]
    public void GetWebFileCount_CountsTheFilesOfTheWebAndOfItsSubWebs()
    {
      Assert.Equal(4, SqlUtil.GetWebFileCount(Root));
      // Of the four files, two pass the date filter.
      Assert.Equal(2, SqlUtil.GetWebFileCount(Root, new DateTime(2026, 3, 15)));
      // A URL naming a library rather than a web is refused.
      Assert.Throws<InvalidTargetException>(() => SqlUtil.GetWebFileCount(Root + "Shared%20Documents"));
    }

    [Fact]
    public void GetWebFilesList_QueuesTheFilesInTheOrderOfTheQuery()
    {
      List<FileMetadataSql> files = Listed(SqlUtil.GetWebFilesList, Root);
      // The query's order, not alphabetical: the root's default.aspx, then Notes.txt of Design
      // Review, Budget.xlsx of Projects and Plan.docx of the root library.
      Assert.Equal(new[] { "default.aspx", "Notes.txt", "Budget.xlsx", "Plan.docx" }, files.Select(f => f.name));
      FileMetadataSql plan = files[3];
      // path is the file's folder URL, without its name.
      Assert.Equal(new[] { "http://localhost/Shared Documents", @"EXAMPLE\alice", "1024" }, new[] { plan.path, plan.modifiedBy, plan.uiVersion.ToString() });
      Assert.Equal(@"SHAREPOINT\system", files[0].modifiedBy);
    }

    [Fact]
    public void GetWebFilesAndVersionsList_QueuesEachFileOnceWithItsOlderVersions()
    {
      List<FileMetadataSql> files = Listed(SqlUtil.GetWebFilesAndVersionsList, Root);
      Assert.Equal(new[] { "default.aspx", "Notes.txt", "Budget.xlsx", "Plan.docx" }, files.Select(f => f.name));
      // Each file has one older version, 1.0, but default.aspx, which has none.
      Assert.Equal(new[] { "", "1.0", "1.0", "1.0" }, files.Select(f => string.Join(",", f.Versions.Select(v => v.VersionLabel()))));
      // Notes.txt's current row is uiVersion 513, label 1.1, while its older version has level 1.
      Assert.Equal(new[] { 513, 1 }, new int[] { files[1].uiVersion, files[1].Versions[0].level });
    }

    [Fact]
    public void LoadFileVersions_FillsTheVersionsOfAFile()
    {
      FileMetadataSql plan = Listed(SqlUtil.GetWebFilesList, Root).Single(f => f.name == "Plan.docx");
      // Returns the number of versions loaded and fills Versions on the same object.
      Assert.Equal(1, SqlUtil.LoadFileVersions(plan));
      FileVersionMetadataSql version = Assert.Single(plan.Versions);
      Assert.Equal(new[] { "1.0", @"EXAMPLE\bob" }, new[] { version.VersionLabel(), version.modifiedBy });
    }

    [Theory]
    [InlineData("default.aspx", null, "<html><body>Welcome to the home site</body></html>\n")] // template under the hive
    [InlineData("Budget.xlsx", null, "Budget 2026, approved")] // SQL stream, DocFlags 0x40
    [InlineData("Plan.docx", null, "Plan, second draft")] // object model's fallback
    [InlineData("Budget.xlsx", "1.0", "Budget 2026, proposal")] // AllDocVersions
    [InlineData("Plan.docx", "1.0", "Plan, first draft")] // AllDocVersions through the object model
    [InlineData("Notes.txt", null, "Notes, draft")] // current row, the draft
    [InlineData("Notes.txt", "1.0", "Notes, published")] // published row of the file with a draft
    public void GetFileContent_GivesEachFileAndVersionItsOwnContent(string name, string label, string content)
    {
      FileMetadataSql file = Listed(SqlUtil.GetWebFilesAndVersionsList, Root).Single(f => f.name == name);
      // A null version asks for the file's current content.
      FileVersionMetadataSql version = (label == null) ? null : file.Versions.Single(v => v.VersionLabel() == label);
      using (CSharedTempStream stream = new CSharedTempStream())
      {
        // The returned count equals the text's length, since every content here is ASCII.
        Assert.Equal(content.Length, SqlUtil.GetFileContent(stream, file, version));
        stream.Position = 0;
        Assert.Equal(content, new StreamReader(stream).ReadToEnd());
      }
    }

    [Fact]
    public async Task PauseExecution_HoldsTheListingUntilItIsCleared()
    {
      BlockingQueue<FileMetadataSql> queue = new BlockingQueue<FileMetadataSql>(100);
      // Set before the listing starts; the finally clears it even on failure so later listings
      // can't be held.
      SqlUtil.PauseExecution = true;
      try
      {
        // The queue is closed once the listing ends, whether or not it fails.
        _ = Task.Run(() => SqlUtil.GetWebFilesList(Root, queue)).ContinueWith(t => queue.CompleteAdding());
        FileMetadataSql file;
        // One file comes through while the pause holds.
        Assert.True(queue.TryDequeue(out file));
        Task<int> rest = Task.Run(() =>
        {
          int count = 0;
          while (queue.TryDequeue(out file))
            count++;
          return count;
        });
        // The other three don't all arrive within 1.5 seconds while paused.
        Assert.NotSame(rest, await Task.WhenAny(rest, Task.Delay(1500)));
        SqlUtil.PauseExecution = false;
        // Once cleared, the remaining three of the root's four files arrive.
        Assert.Equal(3, await rest.WaitAsync(TimeSpan.FromSeconds(10)));
      }
      finally
      {
        SqlUtil.PauseExecution = false;
      }
    }

    [Theory]
    [InlineData("http://localhost/Projects/Design%20Review", 1)]
    [InlineData("http://localhost/Projects/", 2)]
    [InlineData("http://localhost/sites/team", 1)]
    public void UrlParsing_FindsTheWebOfAnEscapedOrSlashEndedUrl(string url, int files)
    {
      // An escaped space and a trailing slash find the same web; Projects counts its own file and
      // its sub-web Design Review's, 2, and the root's count of 4 leaves out sites/team, another
      // site collection.
      Assert.Equal(files, SqlUtil.GetWebFileCount(url));
    }

    [Theory]
    [InlineData(512, "1.0")]
    [InlineData(513, "1.1")]
    public void VersionLabel_IsMajorDotMinorOfTheUIVersion(int uiVersion, string label)
    {
      // Only uiVersion matters here: 512 gives 1.0 and 513 gives 1.1.
      Assert.Equal(label, new FileVersionMetadataSql(null, uiVersion, 0, DateTime.Now, 0, 0, "").VersionLabel());
    }
  }
}
