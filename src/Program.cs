/*
 * Reads the options into static settings of SqlUtil and Logger and into local values, then picks
 * the job from the first word and the count of words. Each job prints its result and returns the
 * exit code. The list and backup jobs go through Consume: a producer thread fills a bounded queue
 * with file metadata, while the calling thread takes each file and prints it or saves it. For the
 * whole run, a background thread reads standard input and applies any pause lines to
 * SqlUtil.PauseExecution.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace SOLVEREN
{
  /// <summary>
  /// Command line: runs SqlUtil's jobs on the farm.
  /// </summary>
  internal static class Program
  {
    private const string Usage =
@"Usage: ShpBackend COMMAND [-pause yes|no] [-timeout SECONDS] [-log FILE]
  structure [FILE]                          the farm's web applications, sites and webs (FILE: as binary)
  stats                                     counts of web applications and site collections
  users                                     the farm's users
  list URL [-since DATE]                    the files under URL and their versions
  backup URL DIR [-versions] [-since DATE]  the files under URL (with -versions, their versions too) into DIR
DATE is 2026-01-31 or ""2026-01-31 10:00:00"". While a command runs, a line '-pause yes' or '-pause no'
on standard input pauses it or lets it go on.";

    /// <summary>
    /// Files the queue between the listing and the backing up holds.
    /// </summary>
    private const int QueueCapacity = 100;

    /// <summary>
    /// Runs the command of the arguments.
    /// </summary>
    /// <returns>0 on success, 1 when the job fails, 2 on a usage error.</returns>
    public static int Main(string[] args)
    {
      List<string> words = new List<string>();
      DateTime? since = null;
      bool withVersions = false;
      try
      {
        for (int i = 0; i < args.Length; i++)
        {
          switch (args[i])
          {
            // Each option that takes a value reads it with args[++i]. When the value is missing,
            // the read runs past the end and throws IndexOutOfRangeException, which becomes a
            // usage error.
            case "-pause":
              if (!SetPause(args[++i]))
                throw new FormatException("-pause takes yes or no");
              break;
            case "-timeout":
              // A value that isn't an integer or doesn't fit in an int throws FormatException or
              // OverflowException; both are caught as usage errors.
              SqlUtil.SqlCommandTimeout = int.Parse(args[++i], CultureInfo.InvariantCulture);
              break;
            case "-log":
              Logger.logFile = args[++i];
              // Giving a log file also switches on the debug lines, which are written only to that
              // file.
              Logger.maxVerbosity = Verbosity.Debug;
              break;
            case "-since":
              since = DateTime.ParseExact(args[++i], new string[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
              break;
            case "-versions":
              withVersions = true;
              break;
            default:
              // Any other dash word is rejected. Plain words are kept in their order, wherever the
              // options stand among them.
              if (args[i].StartsWith("-"))
                throw new FormatException("Unknown option " + args[i]);
              words.Add(args[i]);
              break;
          }
        }
      }
      catch (Exception ex) when ((ex is FormatException) || (ex is OverflowException) || (ex is IndexOutOfRangeException))
      {
        // Only these three parse failures count as usage errors (exit 2); any other exception
        // propagates out of Main.
        return UsageError(ex.Message);
      }

      try
      {
        // The reader starts before the job runs, so a pause line typed during a long listing or
        // backup takes effect at once.
        ReadPauseLines();
        // The key joins the command and the word count: "backup URL DIR" gives "backup/3". No
        // arguments at all give "/0", which falls to the default.
        switch (((words.Count > 0) ? words[0] : string.Empty) + "/" + words.Count)
        {
          case "structure/1":
          case "structure/2":
            return Structure((words.Count > 1) ? words[1] : null);
          case "stats/1":
            return Stats();
          case "users/1":
            return Users();
          case "list/2":
            return List(words[1], since);
          case "backup/3":
            return Backup(words[1], words[2], withVersions, since);
          default:
            return UsageError("Unknown command or wrong count of arguments");
        }
      }
      catch (Exception ex)
      {
        // A failure of any job, including a listing error rethrown by Consume, ends as its message
        // and exit code 1.
        Console.Error.WriteLine(ex.Message);
        return 1;
      }
    }

    private static int UsageError(string message)
    {
      Console.Error.WriteLine(message);
      Console.Error.WriteLine(Usage);
      return 2;
    }

    /// <summary>
    /// Sets SqlUtil.PauseExecution from "yes" or "no".
    /// </summary>
    /// <returns>false for any other value.</returns>
    private static bool SetPause(string value)
    {
      // The comparison is exact and case-sensitive, so "Yes" is rejected.
      if ((value != "yes") && (value != "no"))
        return false;
      SqlUtil.PauseExecution = (value == "yes");
      return true;
    }

    /// <summary>
    /// While the command runs, a line "-pause yes" or "-pause no" on standard input sets the pause again.
    /// </summary>
    private static void ReadPauseLines()
    {
      // The thread is marked background so it can't keep the process alive after Main returns.
      // ReadLine returns null at the end of input, which ends the loop.
      Thread reader = new Thread(() =>
      {
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
          // "-pause " is 7 characters, so Substring(7) starts at the value.
          if (line.StartsWith("-pause "))
            SetPause(line.Substring(7).Trim());
        }
      });
      reader.IsBackground = true;
      reader.Start();
    }

    private static int Structure(string file)
    {
      uint sites;
      uint webs;
      // The first argument is true only when no file was given; the stream's bytes are written out
      // only when one was.
      using (MemoryStream stream = SqlUtil.GetWebStructure(file == null, out sites, out webs))
      {
        if (file != null)
          File.WriteAllBytes(file, stream.ToArray());
      }
      Console.WriteLine("Sites: {0}, webs: {1}", sites, webs);
      return 0;
    }

    private static int Stats()
    {
      int webApps;
      int siteCollections;
      SqlUtil.GetWebStructureStats(out webApps, out siteCollections);
      Console.WriteLine("Web applications: {0}, site collections: {1}", webApps, siteCollections);
      return 0;
    }

    private static int Users()
    {
      List<AccountProps> users = SqlUtil.GetShpUsers();
      // A null list means the users could not be read, which is a failure (exit 1) rather than an
      // empty farm.
      if (users == null)
      {
        Console.Error.WriteLine("The users of the farm could not be read");
        return 1;
      }
      foreach (AccountProps user in users)
        Console.WriteLine("{0}, {1}", user.Login, user.Sid);
      Console.WriteLine("Users: {0}", users.Count);
      return 0;
    }

    private static int List(string url, DateTime? since)
    {
      BlockingQueue<FileMetadataSql> queue = new BlockingQueue<FileMetadataSql>(QueueCapacity);
      Consume(() => SqlUtil.GetWebFilesList(url, queue, since), queue, file =>
      {
        Console.WriteLine(SqlUtil.FileMetadataToStr(file));
        // Versions are loaded after the file's own line is printed, so each file's versions follow
        // it.
        SqlUtil.LoadFileVersions(file);
        foreach (FileVersionMetadataSql version in file.Versions)
          Console.WriteLine(SqlUtil.FileMetadataToStr(file, version));
      });
      return 0;
    }

    /// <summary>
    /// Writes each file under url to dir/(URL path of its folder)/(name), each version as (name).(label).
    /// </summary>
    private static int Backup(string url, string dir, bool withVersions, DateTime? since)
    {
      Console.WriteLine("Files: {0}", SqlUtil.GetWebFileCount(url, since));
      int files = 0;
      int versions = 0;
      long bytes = 0;
      BlockingQueue<FileMetadataSql> queue = new BlockingQueue<FileMetadataSql>(QueueCapacity);
      Consume(
        () =>
        {
          if (withVersions)
            SqlUtil.GetWebFilesAndVersionsList(url, queue, since);
          else
            SqlUtil.GetWebFilesList(url, queue, since);
        },
        queue,
        file =>
        {
          string folder = Path.Combine(dir, Uri.UnescapeDataString(new Uri(file.path).AbsolutePath).TrimStart('/'));
          Directory.CreateDirectory(folder);
          // The action runs on the thread that called Consume, so these counters are updated from
          // one thread only and need no lock.
          bytes += Save(Path.Combine(folder, file.name), file, null);
          files++;
          foreach (FileVersionMetadataSql version in file.Versions)
          {
            // A version file takes the label as its suffix: uiVersion 513 of "a.docx" is saved as
            // "a.docx.1.1".
            bytes += Save(Path.Combine(folder, file.name + "." + version.VersionLabel()), file, version);
            versions++;
          }
        });
      Console.WriteLine("Backed up {0} files, {1} versions, {2} bytes", files, versions, bytes);
      return 0;
    }

    /// <summary>
    /// Reads the content of the file or version into a temporary stream, then writes it to target.
    /// </summary>
    /// <returns>Bytes written.</returns>
    private static long Save(string target, FileMetadataSql file, FileVersionMetadataSql version)
    {
      using (CSharedTempStream content = new CSharedTempStream())
      {
        long length = SqlUtil.GetFileContent(content, file, version);
        // Writing the content leaves the position at the end; without the rewind, CopyTo would
        // copy nothing.
        content.Position = 0;
        using (FileStream output = File.Create(target))
        {
          content.CopyTo(output);
        }
        return length;
      }
    }

    /// <summary>
    /// Runs the listing on a second thread into the queue, and the action on each file taken from it.
    /// An exception of either ends the command; a failed action stops the listing too.
    /// </summary>
    private static void Consume(Action listing, BlockingQueue<FileMetadataSql> queue, Action<FileMetadataSql> action)
    {
      // The producer thread sets this and the caller reads it after Join, which makes the write
      // visible.
      Exception listingError = null;
      Thread producer = new Thread(() =>
      {
        try
        {
          listing();
        }
        catch (Exception ex)
        {
          listingError = ex;
        }
        finally
        {
          // This call sits in finally so the consumer's TryDequeue returns false even when the
          // listing throws; otherwise the loop would wait forever.
          queue.CompleteAdding();
        }
      });
      producer.IsBackground = true;
      producer.Start();
      try
      {
        FileMetadataSql file;
        while (queue.TryDequeue(out file))
          action(file);
      }
      finally
      {
        // If an action throws, this makes the producer's pending or next Enqueue throw, which ends
        // the listing. In the normal case the producer has already completed the queue, and this
        // second call has no effect.
        queue.CompleteAdding();
      }
      producer.Join();
      if (listingError != null)
        ExceptionDispatchInfo.Capture(listingError).Throw();
    }
  }
}
