// Stand-in for SharePoint's object model (Microsoft.SharePoint, Microsoft.SharePoint.Utilities): only
// the members that the project's code calls. Sites and files are read from the farm's databases
// through Microsoft.Data.Sqlite; SharePoint itself isn't rebuilt. README.md names this stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
  /// <summary>
  /// The site collection that holds a URL.
  /// </summary>
  public sealed class SPSite : IDisposable
  {
    private Guid databaseId;

    /// <summary>
    /// Finds the web application whose URL begins requestUrl, then its SiteMap row with the longest
    /// Path that begins the URL's path. A URL in no site collection is a FileNotFoundException.
    /// </summary>
    public SPSite(string requestUrl)
    {
      Uri uri = new Uri(requestUrl);
      string path = Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/') + "/";
      string sitePath = null;
      SPFarm farm = SPFarm.Local;
      foreach (SPWebApplication webApp in (farm == null) ? new List<SPWebApplication>() : farm.GetWebApplications())
      {
        Uri appUri = webApp.GetResponseUri(SPUrlZone.Default);
        if (!uri.AbsoluteUri.StartsWith(appUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
          continue;
        foreach (var row in farm.Query("SELECT Id, DatabaseId, Path FROM SiteMap WHERE ApplicationId = @p0",
          r => new { Id = r.GetGuid(0), DatabaseId = r.GetGuid(1), Path = r.GetString(2).TrimEnd('/') }, webApp.Id))
        {
          if (path.StartsWith(row.Path + "/", StringComparison.OrdinalIgnoreCase) && ((sitePath == null) || (row.Path.Length > sitePath.Length)))
          {
            sitePath = row.Path;
            ID = row.Id;
            databaseId = row.DatabaseId;
            Url = appUri.AbsoluteUri.TrimEnd('/') + row.Path;
            WebApplication = webApp;
          }
        }
      }
      if (sitePath == null)
        throw new FileNotFoundException("There is no site collection at " + requestUrl, requestUrl);
    }

    public Guid ID { get; private set; }

    public string Url { get; private set; }

    public SPWebApplication WebApplication { get; private set; }

    public SPContentDatabase ContentDatabase { get { return WebApplication.ContentDatabases[databaseId]; } }

    public SPWeb OpenWeb()
    {
      return new SPWeb(this);
    }

    public void Dispose()
    {
    }
  }

  /// <summary>
  /// A web of a site collection.
  /// </summary>
  public sealed class SPWeb
  {
    private readonly SPSite site;

    internal SPWeb(SPSite site)
    {
      this.site = site;
    }

    /// <summary>
    /// The file at that URL; whether it is there is known once it is read.
    /// </summary>
    public SPFile GetFile(string strUrl)
    {
      return new SPFile(site.ContentDatabase.DatabaseConnectionString, site.ID, strUrl);
    }
  }

  public enum SPOpenBinaryOptions
  {
    SkipVersionCheck
  }

  /// <summary>
  /// A document: its current row of AllDocs.
  /// </summary>
  public sealed class SPFile
  {
    private readonly string connectionString;
    private readonly Guid siteId;
    private readonly string url;
    private readonly string dirName;
    private readonly string leafName;

    internal SPFile(string connectionString, Guid siteId, string url)
    {
      this.connectionString = connectionString;
      this.siteId = siteId;
      this.url = url;
      string path = Uri.UnescapeDataString(new Uri(url).AbsolutePath).Trim('/');
      dirName = (path.LastIndexOf('/') >= 0) ? path.Substring(0, path.LastIndexOf('/')) : String.Empty;
      leafName = path.Substring(path.LastIndexOf('/') + 1);
    }

    public SPFileVersionCollection Versions { get { return new SPFileVersionCollection(this); } }

    /// <summary>
    /// The file's content: its AllDocStreams row at the Level of its current row.
    /// </summary>
    public Stream OpenBinaryStream(SPOpenBinaryOptions openOptions)
    {
      return new MemoryStream(ReadContent("AllDocStreams c ON c.Id = d.Id AND c.Level = d.Level", 0));
    }

    /// <summary>
    /// The Content of the table joined (as c) to the file's current row (d); none is an SPException.
    /// uiVersion is the parameter @p3.
    /// </summary>
    internal byte[] ReadContent(string join, int uiVersion)
    {
      List<byte[]> content = SPFarm.Query(
        connectionString,
        "SELECT c.Content FROM AllDocs d INNER JOIN " + join +
        " WHERE d.SiteId = @p0 AND d.DirName = @p1 AND d.LeafName = @p2 AND d.IsCurrentVersion = 1 AND d.DeleteTransactionId = X'' AND d.Type = 0",
        r => r.GetFieldValue<byte[]>(0),
        siteId, dirName, leafName, uiVersion);
      if (content.Count == 0)
        throw new SPException(String.Format("File not found: {0}{1}", url, (uiVersion == 0) ? String.Empty : ", version " + uiVersion));
      return content[0];
    }
  }

  public sealed class SPFileVersionCollection
  {
    private readonly SPFile file;

    internal SPFileVersionCollection(SPFile file)
    {
      this.file = file;
    }

    public SPFileVersion GetVersionFromID(int vid)
    {
      return new SPFileVersion(file, vid);
    }
  }

  /// <summary>
  /// An older version of a file: its row of AllDocVersions.
  /// </summary>
  public sealed class SPFileVersion
  {
    private readonly SPFile file;
    private readonly int id;

    internal SPFileVersion(SPFile file, int id)
    {
      this.file = file;
      this.id = id;
    }

    public byte[] OpenBinary()
    {
      return file.ReadContent("AllDocVersions c ON c.Id = d.Id AND c.Version = @p3", id);
    }
  }

  public class SPException : Exception
  {
    public SPException(string message) : base(message)
    {
    }
  }
}

namespace Microsoft.SharePoint.Utilities
{
  public static class SPUtility
  {
    /// <summary>
    /// That path under SharePoint's install folder: here the folder in SHAREPOINT_HIVE.
    /// </summary>
    public static string GetGenericSetupPath(string strAddlPath)
    {
      return Path.Combine(Environment.GetEnvironmentVariable("SHAREPOINT_HIVE") ?? String.Empty, strAddlPath.Replace('\\', '/'));
    }
  }

  public static class SPHttpUtility
  {
    /// <summary>
    /// The %-decoding of a URL path; '+' stays '+'.
    /// </summary>
    public static string UrlPathDecode(string urlPathToDecode, bool allowFullUrl)
    {
      return Uri.UnescapeDataString(urlPathToDecode);
    }
  }
}
