// Stand-in for SharePoint's object model (Microsoft.SharePoint.Administration): only the members that
// the project's code calls. It reads the farm from its configuration database through
// Microsoft.Data.Sqlite; SharePoint itself isn't rebuilt. README.md names this stand-in.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Microsoft.SharePoint.Administration
{
  /// <summary>
  /// The farm of this machine, found through the configuration database's connection string.
  /// </summary>
  public sealed class SPFarm
  {
    private readonly string configConnectionString;

    private SPFarm(string configConnectionString)
    {
      this.configConnectionString = configConnectionString;
    }

    /// <summary>
    /// The farm that SHAREPOINT_CONFIGDB names ("Data Source=.../config.db"); null without it, as on
    /// a machine that is in no farm.
    /// </summary>
    public static SPFarm Local
    {
      get
      {
        string connectionString = Environment.GetEnvironmentVariable("SHAREPOINT_CONFIGDB");
        return String.IsNullOrEmpty(connectionString) ? null : new SPFarm(connectionString);
      }
    }

    internal List<SPWebApplication> GetWebApplications()
    {
      return Query("SELECT Id, Name, Url FROM WebApplications ORDER BY Name",
        r => new SPWebApplication(this, r.GetGuid(0), r.GetString(1), r.GetString(2)));
    }

    /// <summary>
    /// Rows of the configuration database, read with read.
    /// </summary>
    internal List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params object[] values)
    {
      return Query(configConnectionString, sql, read, values);
    }

    /// <summary>
    /// A content database's connection string, a relative Data Source taken from the configuration
    /// database's folder.
    /// </summary>
    internal string ResolveDataSource(string connectionString)
    {
      string configFolder = Path.GetDirectoryName(Path.GetFullPath(new SqliteConnectionStringBuilder(configConnectionString).DataSource));
      SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder(connectionString);
      builder.DataSource = Path.Combine(configFolder, builder.DataSource);
      return builder.ToString();
    }

    /// <summary>
    /// Rows of a farm database, read with read; values are the parameters @p0, @p1, ... An error of
    /// the database is an SPException.
    /// </summary>
    internal static List<T> Query<T>(string connectionString, string sql, Func<SqliteDataReader, T> read, params object[] values)
    {
      SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder(connectionString) { Mode = SqliteOpenMode.ReadOnly };
      try
      {
        using (SqliteConnection connection = new SqliteConnection(builder.ToString()))
        using (SqliteCommand command = new SqliteCommand(sql, connection))
        {
          connection.Open();
          for (int i = 0; i < values.Length; i++)
            command.Parameters.AddWithValue("@p" + i, values[i]);
          List<T> rows = new List<T>();
          using (SqliteDataReader reader = command.ExecuteReader())
          {
            while (reader.Read())
              rows.Add(read(reader));
          }
          return rows;
        }
      }
      catch (SqliteException ex)
      {
        throw new SPException(ex.Message);
      }
    }
  }

  /// <summary>
  /// The web services of a farm: here the one that holds its web applications.
  /// </summary>
  public sealed class SPWebServiceCollection : ReadOnlyCollection<SPWebService>
  {
    public SPWebServiceCollection(SPFarm farm) : base(new[] { new SPWebService(farm) })
    {
    }
  }

  /// <summary>
  /// The web service that holds the farm's web applications.
  /// </summary>
  public sealed class SPWebService
  {
    private readonly SPFarm farm;

    internal SPWebService(SPFarm farm)
    {
      this.farm = farm;
    }

    public string TypeName { get { return "Web application service"; } }

    public string Name { get { return String.Empty; } }

    public string DisplayName { get { return "Web applications"; } }

    public SPWebApplicationCollection WebApplications { get { return new SPWebApplicationCollection(farm.GetWebApplications()); } }
  }

  public sealed class SPWebApplicationCollection : ReadOnlyCollection<SPWebApplication>
  {
    internal SPWebApplicationCollection(IList<SPWebApplication> webApplications) : base(webApplications)
    {
    }
  }

  public enum SPObjectStatus
  {
    Online
  }

  public enum SPUrlZone
  {
    Default
  }

  /// <summary>
  /// A web application: a row of the configuration database's WebApplications.
  /// </summary>
  public sealed class SPWebApplication
  {
    private readonly SPFarm farm;
    private readonly string url;

    internal SPWebApplication(SPFarm farm, Guid id, string name, string url)
    {
      this.farm = farm;
      this.url = url;
      Id = id;
      Name = name;
    }

    public Guid Id { get; private set; }

    public string Name { get; private set; }

    public string DisplayName { get { return Name; } }

    public SPObjectStatus Status { get { return SPObjectStatus.Online; } }

    /// <summary>
    /// No records center is set in this farm.
    /// </summary>
    public string OfficialFileName { get { return String.Empty; } }

    public string OfficialFileUrl { get { return String.Empty; } }

    /// <summary>
    /// The web application's URL; every zone has the one.
    /// </summary>
    public Uri GetResponseUri(SPUrlZone zone)
    {
      return new Uri(url);
    }

    public SPContentDatabaseCollection ContentDatabases
    {
      get
      {
        return new SPContentDatabaseCollection(farm.Query(
          "SELECT Id, ConnectionString FROM ContentDatabases WHERE WebApplicationId = @p0 ORDER BY ConnectionString",
          r => new SPContentDatabase(r.GetGuid(0), farm.ResolveDataSource(r.GetString(1))),
          Id));
      }
    }
  }

  public sealed class SPContentDatabaseCollection : ReadOnlyCollection<SPContentDatabase>
  {
    internal SPContentDatabaseCollection(IList<SPContentDatabase> databases) : base(databases)
    {
    }

    /// <summary>
    /// The content database with that Id; null where there is none.
    /// </summary>
    public SPContentDatabase this[Guid id] { get { return this.FirstOrDefault(db => db.Id == id); } }
  }

  /// <summary>
  /// A content database: a row of the configuration database's ContentDatabases.
  /// </summary>
  public sealed class SPContentDatabase
  {
    internal SPContentDatabase(Guid id, string databaseConnectionString)
    {
      Id = id;
      DatabaseConnectionString = databaseConnectionString;
    }

    public Guid Id { get; private set; }

    public string DatabaseConnectionString { get; private set; }
  }
}
