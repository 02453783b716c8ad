using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace SOLVEREN
{
  /// <summary>
  /// Connection strings of the farm's databases.
  /// </summary>
  internal static class ShpDBStringManager
  {
    /// <summary>
    /// Connection string of the site's content DB.
    /// </summary>
    public static string GetDBConnectionString(SPSite site)
    {
      return site.ContentDatabase.DatabaseConnectionString;
    }

    /// <summary>
    /// Connection string of the farm's content DB with the specified Id.
    /// </summary>
    public static string GetDBConnectionString(Guid dbId)
    {
      if (SPFarm.Local == null)
      {
        throw new SHPAdminObjectsInaccessibleException("SharePoint object is null");
      }
      foreach (SPWebService webService in new SPWebServiceCollection(SPFarm.Local))
      {
        foreach (SPWebApplication webApp in webService.WebApplications)
        {
          string connectionString = GetDBConnectionString(webApp, dbId);
          if (connectionString != null)
            return connectionString;
        }
      }
      throw new SHPAdminObjectsInaccessibleException("There is no content database " + dbId);
    }

    /// <summary>
    /// Connection string of the web application's content DB with the specified Id; null when it has none.
    /// </summary>
    public static string GetDBConnectionString(SPWebApplication webApp, Guid dbId)
    {
      SPContentDatabase contentDB = webApp.ContentDatabases[dbId];
      return (contentDB == null) ? null : contentDB.DatabaseConnectionString;
    }

    /// <summary>
    /// Connection string of the config DB. A SharePoint server keeps it as the ConfigDB dsn in its
    /// registry; here it is the environment variable SHAREPOINT_CONFIGDB.
    /// </summary>
    public static string GetConfigDBConnectionString()
    {
      return Environment.GetEnvironmentVariable("SHAREPOINT_CONFIGDB");
    }
  }
}
