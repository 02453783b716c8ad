/*
 * Reads SharePoint content and configuration databases with direct SQL to count, list and stream
 * files, collect user accounts, and describe the farm's web application, site collection and web
 * tree. The listing methods split the target URL with ParseURL, find that web's row in AllDocs,
 * walk its child webs with a recursive CTE and push FileMetadataSql objects into a BlockingQueue.
 * Each query runs on its own connection inside a TransactionWithLog, goes through ExecuteCommand
 * for debug logging of its parameters, and uses the shared static SqlCommandTimeout. The static
 * PauseExecution flag is polled by CheckForPause between enqueued files and content chunks, so
 * setting it stalls those loops. GetFileContent picks between the setup folder on disk, the
 * AllDocStreams or AllDocVersions tables and, when these fail, the SharePoint object model.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace SOLVEREN
{
  /// <summary>
  /// Operations on content DB.
  /// </summary>
  internal static class SqlUtil
  {
    /// <summary>
    /// SQL commands timeout in seconds.
    /// </summary>
    public static int SqlCommandTimeout { get { return sqlCommandTimeout; } set { sqlCommandTimeout = value; } }
    /// <summary>
    /// Enables/disables SQL commands execution.
    /// </summary>
    public static bool PauseExecution { get { return pauseExecution; } set { pauseExecution = value; } }

    /// <summary>
    /// Return number of the files in the specified URL (inclusive subdirs on any level).
    /// </summary>
    /// <param name="rootUrl">
    /// Url from which backup will be done.
    /// File name tail is processed accordingly to this URL.
    /// </param>
    /// <param name="modifiedSince">
    /// Backup only files which modification time is later than the specified one.
    /// </param>
    /// <returns>Count of the files which are going to be crawled</returns>
    public static int GetWebFileCount(
      string rootUrl,
      DateTime? modifiedSince = null)
    {
      // decompose URL to level from root site and file name
      string contentDirName;
      string contentLeafName;
      ParseURL(rootUrl, out contentDirName, out contentLeafName);
      int fileCount = 0;
      // Guid.Empty marks that no matching web was found; it is tested after the lookup query to
      // raise InvalidTargetException.
      Guid rootWebId = Guid.Empty;

      // get content DB
      using (SPSite spSite = new SPSite(rootUrl))
      {
        // The connection string is derived from the site, so the query reaches the content
        // database that holds this site collection; the connection is closed when the using block
        // ends.
        using (SqlConnection contentDBConnection = new SqlConnection(ShpDBStringManager.GetDBConnectionString(spSite)))
        {
          try
          {
            // Any SqlException from opening the connection onward lands in the handler at the end
            // of the method.
            contentDBConnection.Open();
            // Without an explicit isolation level the transaction uses ReadUncommitted, so the
            // count may include rows not yet committed by other sessions; only reads run in it and
            // it is disposed without a commit.
            using (var transaction = TransactionWithLog.InitTransaction(contentDBConnection))
            {
            // get Id of Web for count
            using (SqlCommand contentDBCommand = new SqlCommand(
              @"SELECT Id
                                        FROM Webs
                                        WHERE Id = (SELECT TOP 1 WebId FROM AllDocs WHERE SiteId = @SiteId AND DeleteTransactionId = 0x AND DirName = @DirName AND LeafName = @LeafName AND Type = 2) ",
              contentDBConnection, transaction))
            {
              // The timeout is the shared static value, 600 seconds unless a caller changes
              // SqlCommandTimeout.
              contentDBCommand.CommandTimeout = SqlCommandTimeout;

              // query parameters
              contentDBCommand.Parameters.Add("@SiteId", SqlDbType.UniqueIdentifier).Value = spSite.ID;
              // DirName and LeafName are compared as NVarChar after ParseURL has URL-decoded them,
              // so a path with %20 matches a stored name containing a space.
              contentDBCommand.Parameters.Add("@DirName", SqlDbType.NVarChar).Value = contentDirName;
              contentDBCommand.Parameters.Add("@LeafName", SqlDbType.NVarChar).Value = contentLeafName;
                // The subquery uses TOP 1, so at most one Id row is expected; the loop below still
                // guards against a NULL value.
                using (var data = ExecuteCommand(contentDBCommand, CommandBehavior.Default))
              {
                // The ordinal is looked up once before reading rows so each Read does not resolve
                // the column name again.
                int iId = data.GetOrdinal("Id");
                while (data.Read())
                {
                  if (!data.IsDBNull(iId))
                  {
                    // The first non-null Id becomes the CTE anchor for the count query below.
                    rootWebId = data.GetGuid(iId);
                    // Later rows are ignored once a web Id has been taken.
                    break;
                  }
                }
              }
            }

            // file count specific for the defined site from the backup point in time
            if (rootWebId == Guid.Empty)
              throw new InvalidTargetException(rootUrl);
            // The recursive CTE starts at the target web and adds every descendant web through
            // ParentWebId, so subsites at any depth are counted. It counts the files that the
            // listing queries enqueue.
            using (SqlCommand contentDBCommand = new SqlCommand(
              (modifiedSince == null) ?
@"WITH wbs(Id) AS
                                         (SELECT @WebId AS Id
                                         UNION ALL
                                         SELECT w.Id
                                         FROM Webs AS w, wbs
                                         WHERE w.SiteId = @SiteId
                                           AND wbs.Id = w.ParentWebId)
                                       SELECT COUNT(*) cnt
                                       FROM wbs
                                       INNER JOIN AllDocs ad on ad.SiteId = @SiteId AND wbs.Id = ad.WebId AND ad.IsCurrentVersion = 1 AND ad.DeleteTransactionId = 0x AND ad.Type = 0" :
@"WITH wbs(Id) AS
                                         (SELECT @WebId AS Id
                                         UNION ALL
                                         SELECT w.Id
                                         FROM Webs AS w, wbs
                                         WHERE w.SiteId = @SiteId
                                           AND wbs.Id = w.ParentWebId)
                                       SELECT COUNT(*) cnt
                                       FROM wbs
                                       INNER JOIN AllDocs ad on ad.SiteId = @SiteId AND wbs.Id = ad.WebId AND ad.IsCurrentVersion = 1 AND ad.DeleteTransactionId = 0x AND ad.Type = 0 AND ad.TimeLastModified >= @ModifiedSince",
              contentDBConnection, transaction))
            {
              // Same shared timeout as the lookup; the recursive CTE over large sites can take
              // most of it.
              contentDBCommand.CommandTimeout = SqlCommandTimeout;

              // query parameters
              contentDBCommand.Parameters.Add("@SiteId", SqlDbType.UniqueIdentifier).Value = spSite.ID;
              // @WebId seeds the recursive CTE; each step adds webs whose ParentWebId is already
              // in the set, restricted to this site.
              contentDBCommand.Parameters.Add("@WebId", SqlDbType.UniqueIdentifier).Value = rootWebId;
              // @ModifiedSince is only added when the chosen query text references it; the
              // comparison is >=, so a file changed exactly at that moment is counted.
              if (modifiedSince != null)
                contentDBCommand.Parameters.Add("@ModifiedSince", SqlDbType.DateTime).Value = modifiedSince;

              // execute SQL query
                using (var data = ExecuteCommand(contentDBCommand, CommandBehavior.Default))
              {
                // COUNT(*) returns a single row, read through the alias cnt.
                int iCnt = data.GetOrdinal("cnt");
                while (data.Read())
                {
                  // A NULL count is treated as 0; the break stops after the single row.
                  fileCount = data.IsDBNull(iCnt) ? 0 : data.GetInt32(iCnt);
                  break;
                }
              }
            }
          }
          }
          catch (SqlException ex)
          {
            // A SqlException is logged and swallowed, so the method then returns whatever
            // fileCount holds, which is 0 if the count query did not finish.
            Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, rootUrl, ex);
          }
        }
      }

      // Callers cannot tell a failed count from an empty web, as both return 0.
      return fileCount;
    }

    /// <summary>
    /// Returns list of files from the specified Web. Skips versions.
    /// </summary>
    /// <param name="rootUrl">
    /// Url from which backup will be done.
    /// File name tail is processed accordingly to this URL.
    /// </param>
    /// <param name="fileQueue">
    /// Queue of the files for back up.
    /// </param>
    /// <param name="modifiedSince">
    /// Backup only files which modification time is later than the specified one.
    /// </param>
    public static void GetWebFilesList(
      string rootUrl,
      BlockingQueue<FileMetadataSql> fileQueue,
      DateTime? modifiedSince = null)
    {
      // decompose URL to level from root site and file name
      string contentDirName;
      string contentLeafName;
      // Same URL split as in GetWebFileCount; here the CTE anchor lookup is inlined into the
      // listing query instead of a separate round trip.
      ParseURL(rootUrl, out contentDirName, out contentLeafName);

      // get content DB
      using (SPSite spSite = new SPSite(rootUrl))
      {
        // The default-zone response URL is prefixed directly to each row's DirName to build the
        // file path stored in the metadata.
        string sprooturl = spSite.WebApplication.GetResponseUri(SPUrlZone.Default).ToString();
        // This content database Id is passed into every FileMetadataSql created below.
        Guid contentDBId = spSite.ContentDatabase.Id; // just a default value
        
        // lastFileId is the resume marker for a retry: the Id of the last file handed to the queue
        // before a failure.
        Guid lastFileId = Guid.Empty; // ID of last enqueued file (without version); protection against an exception
        // bRetryNeeded drives the do-while; it is set either by the SqlException handler or after
        // a retry pass that never met the marker.
        bool bRetryNeeded;
        // iRetryCount states: 0 first pass, 1 retry that skips rows up to and including
        // lastFileId, 2 resumed past the marker with one retry still allowed, 3 no skipping and
        // any further SqlException is rethrown.
        int iRetryCount = 0;
        do
        {
          // Reset each pass so the loop only repeats when this pass asks for it.
          bRetryNeeded = false;
          // A new connection per pass, so a retry does not reuse a connection that has just
          // failed.
          using (SqlConnection contentDBConnection = new SqlConnection(ShpDBStringManager.GetDBConnectionString(spSite)))
          {
            try
            {
              // Failures from here to the end of reading are SqlExceptions handled by the retry
              // logic below.
              contentDBConnection.Open();
              using (var transaction = TransactionWithLog.InitTransaction(contentDBConnection))
              {
              // file data for specific web or files data from entire site
              using (SqlCommand contentDBCommand = new SqlCommand(
                (modifiedSince == null) ?
@"WITH wbs(Id) AS
                                      (SELECT Id
                                      FROM Webs
                                      WHERE Id = (SELECT TOP 1 WebId FROM AllDocs WHERE SiteId = @SiteId AND DeleteTransactionId = 0x AND DirName = @DirName AND LeafName = @LeafName AND Type = 2)
                                      UNION ALL
                                      SELECT w.Id
                                      FROM Webs AS w, wbs
                                      WHERE w.SiteId = @SiteId
                                        AND wbs.Id = w.ParentWebId)
                                    SELECT ad.Id, ad.DirName, ad.LeafName, ad.UIVersion, ad.Level, ad.Size, ad.DocFlags, ad.TimeLastModified, ad.SetupPathVersion, ad.SetupPath, ISNULL(ad.SetupPathUser,  ud.tp_Login) ModifiedBy
                                    FROM wbs
                                    INNER JOIN AllDocs ad ON ad.SiteId = @SiteId AND wbs.Id = ad.WebId AND ad.IsCurrentVersion = 1 AND DeleteTransactionId = 0x AND Type = 0
                                    LEFT OUTER JOIN (SELECT aud.tp_DirName, aud.tp_LeafName, aud.tp_UIVersion, ui.tp_Login
                                      FROM AllUserData aud, UserInfo ui
                                      WHERE aud.tp_SiteId = @SiteId
                                        AND aud.tp_SiteId = ui.tp_SiteID
                                        AND aud.tp_Editor = ui.tp_id) ud ON ad.DirName = ud.tp_DirName AND ad.LeafName = ud.tp_LeafName AND ad.UIVersion = ud.tp_UIVersion
                                    ORDER BY ad.DirName, ad.LeafName" :
@"WITH wbs(Id) AS
                                      (SELECT Id
                                      FROM Webs
                                      WHERE Id = (SELECT TOP 1 WebId FROM AllDocs WHERE SiteId = @SiteId AND DeleteTransactionId = 0x AND DirName = @DirName AND LeafName = @LeafName AND Type = 2)
                                      UNION ALL
                                      SELECT w.Id
                                      FROM Webs AS w, wbs
                                      WHERE w.SiteId = @SiteId
                                        AND wbs.Id = w.ParentWebId)
                                    SELECT ad.Id, ad.DirName, ad.LeafName, ad.UIVersion, ad.Level, ad.Size, ad.DocFlags, ad.TimeLastModified, ad.SetupPathVersion, ad.SetupPath, ISNULL(ad.SetupPathUser,  ud.tp_Login) ModifiedBy
                                    FROM wbs
                                    INNER JOIN AllDocs ad ON ad.SiteId = @SiteId AND wbs.Id = ad.WebId AND ad.IsCurrentVersion = 1 AND DeleteTransactionId = 0x AND Type = 0 AND ad.TimeLastModified >= @ModifiedSince
                                    LEFT OUTER JOIN (SELECT aud.tp_DirName, aud.tp_LeafName, aud.tp_UIVersion, ui.tp_Login
                                      FROM AllUserData aud, UserInfo ui
                                      WHERE aud.tp_SiteId = @SiteId
                                        AND aud.tp_SiteId = ui.tp_SiteID
                                        AND aud.tp_Editor = ui.tp_id) ud ON ad.DirName = ud.tp_DirName AND ad.LeafName = ud.tp_LeafName AND ad.UIVersion = ud.tp_UIVersion
                                    ORDER BY ad.DirName, ad.LeafName",
                contentDBConnection, transaction))
              {
                // Shared timeout; the query may return every file of the web and all its subwebs.
                contentDBCommand.CommandTimeout = SqlCommandTimeout;

                // query parameters
                contentDBCommand.Parameters.Add("@SiteId", SqlDbType.UniqueIdentifier).Value = spSite.ID;
                // @DirName and @LeafName locate the anchor web inside the CTE, replacing the
                // separate lookup used for counting.
                contentDBCommand.Parameters.Add("@DirName", SqlDbType.NVarChar).Value = contentDirName;
                contentDBCommand.Parameters.Add("@LeafName", SqlDbType.NVarChar).Value = contentLeafName;
                // The two query texts differ only in the TimeLastModified filter on the current
                // document row.
                if (modifiedSince != null)
                  contentDBCommand.Parameters.Add("@ModifiedSince", SqlDbType.DateTime).Value = modifiedSince;

                // build file meta data enumeration object
                  using (var data = ExecuteCommand(contentDBCommand, CommandBehavior.Default))
                {
                  // Column ordinals resolved once for the whole result set.
                  int iId = data.GetOrdinal("Id");
                  int iDirName = data.GetOrdinal("DirName");
                  int iLeafName = data.GetOrdinal("LeafName");
                  int iUIVersion = data.GetOrdinal("UIVersion");
                  int iLevel = data.GetOrdinal("Level");
                  int iSize = data.GetOrdinal("Size");
                  int iDocFlags = data.GetOrdinal("DocFlags");
                  int iTimeLastModified = data.GetOrdinal("TimeLastModified");
                  int iSetupPathVersion = data.GetOrdinal("SetupPathVersion");
                  int iSetupPath = data.GetOrdinal("SetupPath");
                  int iModifiedBy = data.GetOrdinal("ModifiedBy");

                  // The ORDER BY DirName, LeafName gives the same row order on each pass, which is
                  // what lets a retry skip forward to lastFileId.
                  while (data.Read())
                  {
                    // In retry state 1 rows are discarded until the marker is met, so files
                    // already queued in the failed pass are not queued twice.
                    if (iRetryCount == 1)
                    {
                      // when retry test if the data are consecutive; when not then continue with query (there is no risk if startup point in time)
                      if (lastFileId == Guid.Empty)
                      {
                        // the last attempt to query failed at the startup value
                        iRetryCount = 3;
                      }
                      else if (lastFileId != data.GetGuid(iId))
                        continue;
                      else
                      {
                        // The marker row was queued by the failed pass, so it is skipped and state
                        // 2 lets the following rows through.
                        iRetryCount = 2;
                        continue;
                      }
                    }

                    // enqueue data
                    FileMetadataSql f = new FileMetadataSql(
                      data.GetGuid(iId),
                      contentDBId,
                      sprooturl + (data.IsDBNull(iDirName) ? string.Empty : data.GetString(iDirName)),
                      (data.IsDBNull(iLeafName) ? string.Empty : data.GetString(iLeafName)),
                      (data.IsDBNull(iUIVersion) ? 0 : data.GetInt32(iUIVersion)),
                      (data.IsDBNull(iLevel) ? (byte)0 : data.GetByte(iLevel)),
                      (data.IsDBNull(iSize) ? 0 : data.GetInt32(iSize)),
                      (data.IsDBNull(iDocFlags) ? 0 : data.GetInt32(iDocFlags)),
                      (data.IsDBNull(iTimeLastModified) ? DateTime.Now : data.GetDateTime(iTimeLastModified)),
                      (data.IsDBNull(iSetupPathVersion) ? (byte)0 : data.GetByte(iSetupPathVersion)),
                      (data.IsDBNull(iSetupPath) ? string.Empty : data.GetString(iSetupPath)),
                      (data.IsDBNull(iModifiedBy) ? string.Empty : data.GetString(iModifiedBy)));

                    // Debug trace of each queued file name.
                    Logger.LogDbgToFile("File from DB to enq: " + f.name);
                    // The file is handed to the queue here; lastFileId is only updated after this
                    // call returns.
                    fileQueue.Enqueue(f);
                    // Recording the Id after enqueueing means a failure before this point leaves
                    // the earlier marker in place.
                    lastFileId = f.Id;

                    // Checks the pause flag once per queued file; while paused the reader,
                    // connection and transaction stay open.
                    CheckForPause();
                  }
                }
              }
              }
              // Still in state 1 after reading every row means the marker was not found and no row
              // ended the skipping, so the query runs again without skipping.
              if (iRetryCount == 1)
              {
                // State 3 turns skipping off and makes any later SqlException final.
                iRetryCount = 3;
                bRetryNeeded = true;
              }
            }
            catch (SqlException ex)
            {
              // Every SqlException is logged, including the ones that are then retried.
              Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, rootUrl, ex);
              // Retry from state 0 (first failure) or 2 (failure after resuming); in state 1 or 3
              // the exception is rethrown to the caller. E.g. fail, retry and resume, fail again
              // gives 0 to 1 to 2 to 3, then a third failure throws.
              if ((iRetryCount == 0) || (iRetryCount == 2))
              {
                bRetryNeeded = true;
                iRetryCount++;
              }
              else
                throw;
            }
          }

        } while (bRetryNeeded);
      }
    }

    /// <summary>
    /// Returns files and files versions from the specified Web.
    /// </summary>
    /// <param name="rootUrl">
    /// Url from which backup will be done.
    /// File name tail is processed accordingly to this URL.
    /// </param>
    /// <param name="fileQueue">
    /// Queue of the files for back up.
    /// </param>
    /// <param name="modifiedSince">
    /// Backup only files which modification time is later than the specified one.
    /// </param>
    public static void GetWebFilesAndVersionsList(
      string rootUrl,
      BlockingQueue<FileMetadataSql> fileQueue,
      DateTime? modifiedSince = null)
    {
      // decompose URL to level from root site and file name
      string contentDirName;
      string contentLeafName;
      // URL split into the anchor DirName and LeafName, as in GetWebFilesList.
      ParseURL(rootUrl, out contentDirName, out contentLeafName);

      // get content DB
      using (SPSite spSite = new SPSite(rootUrl))
      {
        // Root URL prefixed to each file's DirName to form its path.
        string sprooturl = spSite.WebApplication.GetResponseUri(SPUrlZone.Default).ToString();
        // Content database Id handed to every file filled below.
        Guid contentDBId = spSite.ContentDatabase.Id; // just a default value

        // Resume marker holding the Id of the last file enqueued with all its collected versions.
        Guid lastFileId = Guid.Empty; // ID of last enqueued file (without version); protection against an exception
        bool bRetryNeeded;
        // Same retry states as in GetWebFilesList: 0, 1 skipping to the marker, 2 resumed, 3
        // final.
        int iRetryCount = 0;
        // Debug trace of the site being crawled before the first pass.
        Logger.LogDbgToFile("Crawler site " + spSite.Url);
        do
        {
          // Cleared each pass; set again only by the handler or the end-of-pass check.
          bRetryNeeded = false;
          // Fresh connection per pass so a retry starts on a new connection.
          using (SqlConnection contentDBConnection = new SqlConnection(ShpDBStringManager.GetDBConnectionString(spSite)))
          {
            try
            {
              // From here on, SqlExceptions go to the retry handler at the end of the pass.
              contentDBConnection.Open();
              // Default ReadUncommitted isolation, the same as the other listing queries.
              using (var transaction = TransactionWithLog.InitTransaction(contentDBConnection))
              {
              // file data for specific web or files data from entire site
              using (SqlCommand contentDBCommand = new SqlCommand(
                (modifiedSince == null) ?
@"WITH wbs(Id) AS
                                      (SELECT Id
                                      FROM Webs
                                      WHERE Id = (SELECT TOP 1 WebId FROM AllDocs WHERE SiteId = @SiteId AND DeleteTransactionId = 0x AND DirName = @DirName AND LeafName = @LeafName AND Type = 2)
                                      UNION ALL
                                      SELECT w.Id
                                      FROM Webs AS w, wbs
                                      WHERE w.SiteId = @SiteId
                                        AND wbs.Id = w.ParentWebId)
                                    SELECT ad.Id, ad.DirName, ad.LeafName, v.UIVersion, v.Level, v.IsCurrentVersion, v.Size, v.DocFlags, v.TimeCreated, ad.SetupPathVersion, ad.SetupPath, ISNULL(ad.SetupPathUser,  ud.tp_Login) ModifiedBy
                                    FROM wbs
                                    INNER JOIN AllDocs ad ON ad.SiteId = @SiteId AND wbs.Id = ad.WebId AND ad.IsCurrentVersion = 1 AND DeleteTransactionId = 0x AND Type = 0
                                    INNER JOIN (SELECT Id, UIVersion, Level, IsCurrentVersion, TimeLastModified AS TimeCreated, DocFlags, Size
                                      FROM AllDocs
                                      WHERE SiteId = @SiteId
                                        AND DeleteTransactionId = 0x
                                      UNION ALL
                                      SELECT Id, Version, CAST(0 AS TINYINT), CAST(0 AS BIT), TimeCreated, DocFlags, Size
                                      FROM AllDocVersions
                                      WHERE SiteId = @SiteId
                                        AND DeleteTransactionId = 0x) v ON ad.Id = v.Id
                                    LEFT OUTER JOIN (SELECT aud.tp_DirName, aud.tp_LeafName, aud.tp_UIVersion, ui.tp_Login
                                      FROM AllUserData aud, UserInfo ui
                                      WHERE aud.tp_SiteId = @SiteId
                                        AND aud.tp_SiteId = ui.tp_SiteID
                                        AND aud.tp_Editor = ui.tp_id) ud ON ad.DirName = ud.tp_DirName AND ad.LeafName = ud.tp_LeafName AND v.UIVersion = ud.tp_UIVersion
                                    ORDER BY ad.DirName, ad.LeafName, v.UIVersion" :
@"WITH wbs(Id) AS
                                      (SELECT Id
                                      FROM Webs
                                      WHERE Id = (SELECT TOP 1 WebId FROM AllDocs WHERE SiteId = @SiteId AND DeleteTransactionId = 0x AND DirName = @DirName AND LeafName = @LeafName AND Type = 2)
                                      UNION ALL
                                      SELECT w.Id
                                      FROM Webs AS w, wbs
                                      WHERE w.SiteId = @SiteId
                                        AND wbs.Id = w.ParentWebId)
                                    SELECT ad.Id, ad.DirName, ad.LeafName, v.UIVersion, v.Level, v.IsCurrentVersion, v.Size, v.DocFlags, v.TimeCreated, ad.SetupPathVersion, ad.SetupPath, ISNULL(ad.SetupPathUser,  ud.tp_Login) ModifiedBy
                                    FROM wbs
                                    INNER JOIN AllDocs ad ON ad.SiteId = @SiteId AND wbs.Id = ad.WebId AND ad.IsCurrentVersion = 1 AND DeleteTransactionId = 0x AND Type = 0 AND ad.TimeLastModified >= @ModifiedSince
                                    INNER JOIN (SELECT Id, UIVersion, Level, IsCurrentVersion, TimeLastModified AS TimeCreated, DocFlags, Size
                                      FROM AllDocs
                                      WHERE SiteId = @SiteId
                                        AND DeleteTransactionId = 0x
                                      UNION ALL
                                      SELECT Id, Version, CAST(0 AS TINYINT), CAST(0 AS BIT), TimeCreated, DocFlags, Size
                                      FROM AllDocVersions
                                      WHERE SiteId = @SiteId
                                        AND DeleteTransactionId = 0x) v ON ad.Id = v.Id
                                    LEFT OUTER JOIN (SELECT aud.tp_DirName, aud.tp_LeafName, aud.tp_UIVersion, ui.tp_Login
                                      FROM AllUserData aud, UserInfo ui
                                      WHERE aud.tp_SiteId = @SiteId
                                        AND aud.tp_SiteId = ui.tp_SiteID
                                        AND aud.tp_Editor = ui.tp_id) ud ON ad.DirName = ud.tp_DirName AND ad.LeafName = ud.tp_LeafName AND v.UIVersion = ud.tp_UIVersion
                                    ORDER BY ad.DirName, ad.LeafName, v.UIVersion",
                contentDBConnection, transaction))
                {
                  // Shared timeout; this query returns one row per version, so it can be much
                  // larger than the plain listing.
                  contentDBCommand.CommandTimeout = SqlCommandTimeout;

                  // query parameters
                  contentDBCommand.Parameters.Add("@SiteId", SqlDbType.UniqueIdentifier).Value = spSite.ID;
                  // The anchor web is found from these two values inside the CTE.
                  contentDBCommand.Parameters.Add("@DirName", SqlDbType.NVarChar).Value = contentDirName;
                  contentDBCommand.Parameters.Add("@LeafName", SqlDbType.NVarChar).Value = contentLeafName;
                  // The date filter applies to the current AllDocs row only, so a qualifying file
                  // brings all of its older versions with it.
                  if (modifiedSince != null)
                    contentDBCommand.Parameters.Add("@ModifiedSince", SqlDbType.DateTime).Value = modifiedSince;

                  // build file meta data enumeration object
                  using (var data = ExecuteCommand(contentDBCommand, CommandBehavior.Default))
                  {
                    // Ordinals resolved once; TimeCreated holds TimeLastModified for AllDocs rows
                    // and TimeCreated for AllDocVersions rows.
                    int iId = data.GetOrdinal("Id");
                    int iDirName = data.GetOrdinal("DirName");
                    int iLeafName = data.GetOrdinal("LeafName");
                    int iUIVersion = data.GetOrdinal("UIVersion");
                    int iLevel = data.GetOrdinal("Level");
                    int iIsCurrentVersion = data.GetOrdinal("IsCurrentVersion");
                    int iSize = data.GetOrdinal("Size");
                    int iDocFlags = data.GetOrdinal("DocFlags");
                    int iTimeCreated = data.GetOrdinal("TimeCreated");
                    int iSetupPathVersion = data.GetOrdinal("SetupPathVersion");
                    int iSetupPath = data.GetOrdinal("SetupPath");
                    int iModifiedBy = data.GetOrdinal("ModifiedBy");

                    // f and versions persist across rows, because one file spans several
                    // consecutive rows ordered by DirName, LeafName and UIVersion.
                    FileMetadataSql f = null;
                    List<FileVersionMetadataSql> versions = null;
                    // Debug log indentation is raised so version lines appear nested under this
                    // heading.
                    Logger.LogDbgToFile("File prod versions evaluation:");
                    // The matching ShiftIndentation(-1) runs after the last row has been read.
                    Logger.ShiftIndentation(1);
                    // Each row is either an older version, collected into versions, or the current
                    // row, which completes f and enqueues it.
                    while (data.Read())
                    {
                      // In retry state 1 rows are skipped until the current row of the marker
                      // file, the row at which that file was enqueued in the failed pass.
                      if (iRetryCount == 1)
                      {
                        // when retry test if the data are consecutive; when not then continue with query (there is no risk if startup point in time)
                        if (lastFileId == Guid.Empty)
                        {
                          // the last attempt to query failed at the startup value
                          iRetryCount = 3;
                        }
                        else if (lastFileId != data.GetGuid(iId))
                          continue;
                        else if (data.IsDBNull(iIsCurrentVersion) ? false : data.GetBoolean(iIsCurrentVersion)) // metadata of file complited; the rest is next versions
                        {
                          // Older-version rows of the marker file were already skipped above, so
                          // from the next row on files are built again.
                          iRetryCount = 2;
                          continue;
                        }
                        else
                          continue;
                      }

                      // A change of Id starts a new file; e.g. rows A v1, A v2, A current, B
                      // current give A with two versions, enqueued on its current row, then a
                      // fresh object for B.
                      if ((f == null) || f.Id != data.GetGuid(iId))
                      {
                        // This constructor takes only the Id; the rest of the metadata is set by
                        // FillData when the current row arrives.
                        f = new FileMetadataSql(data.GetGuid(iId));
                        // A new list per file, so versions from the previous file are not carried
                        // over.
                        versions = new List<FileVersionMetadataSql>();
                      }

                      // The current row is the one from AllDocs with IsCurrentVersion set; the
                      // AllDocVersions part of the query casts this column to 0.
                      if (data.IsDBNull(iIsCurrentVersion) ? false : data.GetBoolean(iIsCurrentVersion))
                      {
                        // Fills the file from the current row; TimeCreated here is the current
                        // document's TimeLastModified.
                        f.FillData(
                          contentDBId,
                          sprooturl + (data.IsDBNull(iDirName) ? string.Empty : data.GetString(iDirName)),
                          (data.IsDBNull(iLeafName) ? string.Empty : data.GetString(iLeafName)),
                          (data.IsDBNull(iUIVersion) ? 0 : data.GetInt32(iUIVersion)),
                          (data.IsDBNull(iLevel) ? (byte)0 : data.GetByte(iLevel)),
                          (data.IsDBNull(iSize) ? 0 : data.GetInt32(iSize)),
                          (data.IsDBNull(iDocFlags) ? 0 : data.GetInt32(iDocFlags)),
                          (data.IsDBNull(iTimeCreated) ? DateTime.Now : data.GetDateTime(iTimeCreated)),
                          (data.IsDBNull(iSetupPathVersion) ? (byte)0 : data.GetByte(iSetupPathVersion)),
                          (data.IsDBNull(iSetupPath) ? string.Empty : data.GetString(iSetupPath)),
                          (data.IsDBNull(iModifiedBy) ? string.Empty : data.GetString(iModifiedBy)));

                        // Versions collected before f was filled may hold no login; they take the
                        // file's modifiedBy once it is known.
                        foreach (FileVersionMetadataSql version in versions)
                          if (version.modifiedBy == null)
                            version.modifiedBy = f.modifiedBy;
                        // The list is attached to the file before it is enqueued.
                        f.Versions = versions;

                        // versions is non-null here, since it is created together with f, so the
                        // count is logged for each file.
                        Logger.LogDbgToFile("File from DB to enq: " + f.name + (versions != null ? string.Format(", versions: {0}", versions.Count) : ""));
                        // The file and its collected versions are queued together.
                        fileQueue.Enqueue(f);
                        // Marker updated after enqueueing, as in GetWebFilesList.
                        lastFileId = f.Id;

                        // Pause check once per enqueued file, with the connection held open while
                        // paused.
                        CheckForPause();
                      }
                      else
                      {
                        // versions is never null here, because the block above always creates a
                        // list together with f. A version with no matching AllUserData row gets
                        // the file's modifiedBy when the file's current row fills f.
                        versions.Add(new FileVersionMetadataSql(
                          f,
                          (data.IsDBNull(iUIVersion) ? 0 : data.GetInt32(iUIVersion)),
                          (data.IsDBNull(iLevel) ? (byte)0 : data.GetByte(iLevel)),
                          (data.IsDBNull(iTimeCreated) ? DateTime.Now : data.GetDateTime(iTimeCreated)),
                          (data.IsDBNull(iDocFlags) ? 0 : data.GetInt32(iDocFlags)),
                          (data.IsDBNull(iSize) ? 0 : data.GetInt32(iSize)),
                          (data.IsDBNull(iModifiedBy) ? f.modifiedBy : data.GetString(iModifiedBy))));

                        // Logs the label of the version just added, taken from the last list
                        // element.
                        Logger.LogDbgToFile("version: " + versions[versions.Count - 1].VersionLabel());
                      }
                    }
                    // Undoes the indentation raised before the loop.
                    Logger.ShiftIndentation(-1);
                  }
                }
              }
              // State 1 at the end of a pass means the marker file's current row was never seen,
              // so the whole query runs again without skipping.
              if (iRetryCount == 1)
              {
                // Skipping off; further SqlExceptions are rethrown.
                iRetryCount = 3;
                bRetryNeeded = true;
              }
            }
            catch (SqlException ex)
            {
              // Logged before deciding whether to retry.
              Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, rootUrl, ex);
              // Retry allowed from state 0 or 2 only; states 1 and 3 rethrow.
              if ((iRetryCount == 0) || (iRetryCount == 2))
              {
                bRetryNeeded = true;
                iRetryCount++;
              }
              else
                throw;
            }
          }
        } while (bRetryNeeded);
      }
    }

    /// <summary>
    /// Fills versions metadata into the file object.
    /// </summary>
    /// <param name="file">The file metadata.</param>
    /// <returns>Count of versions.</returns>
    public static int LoadFileVersions(FileMetadataSql file)
    {
      // The list is attached to the file before the query, so if the query fails the file keeps
      // whatever versions were read up to that point.
      List<FileVersionMetadataSql> versions = new List<FileVersionMetadataSql>();
      file.Versions = versions;
      // The database is chosen from the file's dbId rather than from a site URL.
      using (var contentDBConnection = new SqlConnection(ShpDBStringManager.GetDBConnectionString(file.dbId)))
      {
        try
        {
          // Any exception from here on is logged and rethrown.
          contentDBConnection.Open();
          // ReadCommitted is requested explicitly, unlike the listing queries that use the default
          // ReadUncommitted.
          using (var transaction = TransactionWithLog.InitTransaction(contentDBConnection, IsolationLevel.ReadCommitted))
          {
            // file version data
            using (SqlCommand contentDBCommand = new SqlCommand(
@"SELECT v.UIVersion, v.Level, v.TimeCreated, v.DocFlags, v.Size, ud.CreatedBy
                                    FROM
                                      (SELECT Id, UIVersion, Level, TimeLastModified AS TimeCreated, DocFlags, Size
                                      FROM AllDocs
                                      WHERE Id = @FileId
                                        AND IsCurrentVersion = 0
                                      UNION ALL
                                      SELECT Id, Version, CAST(0 AS TINYINT), TimeCreated, DocFlags, Size
                                      FROM AllDocVersions
                                      WHERE Id = @FileId) v
                                    INNER JOIN AllDocs ad ON v.Id = ad.Id AND ad.IsCurrentVersion = 1
                                    LEFT OUTER JOIN
                                      (SELECT aud.tp_DirName, aud.tp_LeafName, aud.tp_UIVersion, ui.tp_Login as CreatedBy
                                      FROM AllUserData aud,
                                        UserInfo ui
                                      WHERE aud.tp_SiteId = ui.tp_SiteID AND aud.tp_Editor = ui.tp_id) ud
                                      ON ad.DirName = ud.tp_DirName AND ad.LeafName = ud.tp_LeafName AND v.UIVersion = ud.tp_UIVersion
                                    ORDER BY v.UIVersion ASC", contentDBConnection, transaction))
            {
              // Shared timeout for the per-file version query.
              contentDBCommand.CommandTimeout = SqlCommandTimeout;

              // query parameters
              contentDBCommand.Parameters.Add("@FileId", SqlDbType.UniqueIdentifier).Value = file.Id;

              // build file meta data enumeration object
                using (var data = ExecuteCommand(contentDBCommand, CommandBehavior.Default))
              {
                // Ordinals resolved once before reading.
                int iUIVersion = data.GetOrdinal("UIVersion");
                int iLevel = data.GetOrdinal("Level");
                int iTimeCreated = data.GetOrdinal("TimeCreated");
                int iDocFlags = data.GetOrdinal("DocFlags");
                int iSize = data.GetOrdinal("Size");
                // The column aliased CreatedBy is the editor login from UserInfo and fills the
                // version's modifiedBy.
                int iModifiedBy = data.GetOrdinal("CreatedBy");

                // Rows arrive in ascending UIVersion order, so the list runs from oldest to
                // newest.
                while (data.Read())
                {
                  // A version without a matching AllUserData row falls back to the file's own
                  // modifiedBy.
                  versions.Add(new FileVersionMetadataSql(
                        file,
                        (data.IsDBNull(iUIVersion) ? 0 : data.GetInt32(iUIVersion)),
                        (data.IsDBNull(iLevel) ? (byte)0 : data.GetByte(iLevel)),
                        (data.IsDBNull(iTimeCreated) ? DateTime.Now : data.GetDateTime(iTimeCreated)),
                        (data.IsDBNull(iDocFlags) ? 0 : data.GetInt32(iDocFlags)),
                        (data.IsDBNull(iSize) ? 0 : data.GetInt32(iSize)),
                        (data.IsDBNull(iModifiedBy) ? file.modifiedBy : data.GetString(iModifiedBy))));
                }
              }
            }
          }
        }
        catch (Exception ex)
        {
          // Any exception, SQL or otherwise, is logged with the file path and name and then
          // rethrown.
          Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, "SQL: Unable to load file versions. File: " + file.path + "/" + file.name, ex);
          throw;
        }
      }

      // Returns 0 for a file that has no non-current rows.
      return versions.Count;
    }

    /// <summary>
    /// Get file content data. In case of error try stream from file system (for files without additional attributes).
    /// </summary>
    /// <param name="outStream">The target stream.</param>
    /// <param name="file">The file metadata.</param>
    /// <param name="version">The file version metadata; NULL states no evaluation</param>
    /// <returns>Bytes written to the output stream.</returns>
    public static long GetFileContent(CSharedTempStream outStream, FileMetadataSql file, FileVersionMetadataSql version = null)
    {
      // 4 KB copy buffer shared by the file system and SQL paths.
      byte[] buffer = new byte[4096];
      int actBytesNum;
      // len counts bytes copied by this method and doubles as the read offset into the Content
      // column.
      long len = 0;

      // SPException propagates unchanged; any other exception falls back to the SharePoint API if
      // nothing was written yet.
      try
      {
        // attempt to get data from the FS
        if ((file.flags & 0x00000040) == 0)  // file has no additional attributes; when has additoinal attrs then version is irrelevant
        {
          // when is template file in FS try to load it from FS because of better performance
          string fileName = SPUtility.GetGenericSetupPath("TEMPLATE\\" + file.setupPath);
          // The path is the generic setup path plus TEMPLATE and the file's setupPath; if that
          // file exists it is copied instead of reading the database.
          if (File.Exists(fileName))
          {
            // The file on disk is copied in 4 KB chunks to the output stream.
            using (FileStream inStream = File.OpenRead(fileName))
            {
              while ((actBytesNum = inStream.Read(buffer, 0, buffer.Length)) > 0)
              {
                outStream.Write(buffer, 0, actBytesNum);
                // len is accumulated here but the method returns outStream.Length.
                len += actBytesNum;
              }
            }
          }
          else
          {
            // not found in FS?... Ask via SP
            GetFileContentBySP(outStream, file, version);
          }
          // Debug trace written after either the disk copy or the SharePoint API read.
          Logger.LogDbgToFile(file.name + " content loaded from sql");
        }
        else
        {
          // Connection to the content database recorded in the file's dbId.
          using (SqlConnection contentDBConnection = new SqlConnection(ShpDBStringManager.GetDBConnectionString(file.dbId)))
          {
            // Opening and query failures here are caught by the general handler and retried
            // through the SharePoint API.
            contentDBConnection.Open();
            // ReadCommitted isolation for the content read.
            using (var transaction = TransactionWithLog.InitTransaction(contentDBConnection, IsolationLevel.ReadCommitted))
            {
              // stream of the current file or of the specified version
              using (SqlCommand contentDBCommand = new SqlCommand(
                (version == null || version.level != 0) ?
                  "SELECT ads.Content FROM AllDocStreams ads WHERE ads.Id = @FileId AND Level = @Level" :
                  "SELECT ads.Content FROM AllDocVersions ads WHERE ads.Id = @FileId AND Version = @Version",
                contentDBConnection, transaction))
              {
                // Shared timeout; for SequentialAccess it bounds the command, not the chunked
                // reads that follow.
                contentDBCommand.CommandTimeout = SqlCommandTimeout;

                // query parameters
                contentDBCommand.Parameters.Add("@FileId", SqlDbType.UniqueIdentifier).Value = file.Id;
                // Version null or a nonzero level reads AllDocStreams by level; a level-0 version
                // reads AllDocVersions by version number, e.g. a version with level 0 and
                // uiVersion 3 binds @Version = 3.
                if (version == null || version.level != 0)
                  contentDBCommand.Parameters.Add("@Level", SqlDbType.TinyInt).Value = (version == null) ? file.level : version.level;
                else
                  contentDBCommand.Parameters.Add("@Version", SqlDbType.Int).Value = version.uiVersion;

                // SequentialAccess lets the Content column be read in chunks with GetBytes instead
                // of loading the whole value into memory.
                using (var data = ExecuteCommand(contentDBCommand, CommandBehavior.SequentialAccess))
                {
                  // Content is the only column, so the sequential-read order constraint is met.
                  int iContent = data.GetOrdinal("Content");
                  // Only the first row is read; with no row nothing is written and the method
                  // returns the stream's current length.
                  if (data.Read())
                  {
                    // The field offset is the running total, e.g. after two full chunks the next
                    // read starts at byte 8192; GetBytes returning 0 ends the loop.
                    while ((actBytesNum = (int)data.GetBytes(iContent, len, buffer, 0, buffer.Length)) > 0)
                    {
                      outStream.Write(buffer, 0, actBytesNum);
                      len += actBytesNum;
                      // Pause check after each chunk, keeping the reader open while paused.
                      CheckForPause();
                    }
                  }
                }
              }
            }
          }
        }
      }
      catch (SPException)
      {
        // exception from GetFileContentBySP()... pass it to upper level
        throw;
      }
      catch (Exception ex)
      {
        // exception from SQL... report it as info (usefull for SH cleaned-up)...
        Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, FileMetadataToStr(file, version), ex);
        // Retrying after a partial write would append a second copy after the bytes already in the
        // stream, so in that case the exception is rethrown.
        if (outStream.Length > 0L)
          throw; // big trouble... out stream is partially filed; BU tool can not solve this.
        // ... and try to get it from SP
        GetFileContentBySP(outStream, file, version);
      }
      // The result is the stream's length, so it includes bytes written by GetFileContentBySP and
      // anything the stream held before this call.
      return outStream.Length;
    }

    /// <summary>
    /// Execute command over contentDB in the log which can be replayed
    /// </summary>
    /// <returns>recordset returned from the command</returns>
    private static SqlDataReader ExecuteCommand(
      SqlCommand contentDBCommand,
      CommandBehavior commandBehavior = CommandBehavior.Default)
    {
      // Parameter text is only built at Debug verbosity, so other levels skip the string work.
      if (Logger.maxVerbosity == Verbosity.Debug)
      {
        // Builds a comma-separated name:value list, e.g. "@SiteId:<guid>, @DirName:site1".
        string cmdParams = "";
        foreach (SqlParameter param in contentDBCommand.Parameters)
        {
          if (cmdParams.Length > 0)
            cmdParams += ", ";
          cmdParams += String.Format("{0}:{1}", param.ParameterName, param.SqlValue);
        }
        Logger.LogDbgToFile("Command params: " + cmdParams);
      }
      // The caller owns the returned reader; each call site in this class disposes it with a using
      // block.
      return contentDBCommand.ExecuteReader(commandBehavior);
    }

    /// <summary>
    /// Get file content data via SharePoint API (slow but reliable).
    /// </summary>
    /// <param name="outStream">The target stream.</param>
    /// <param name="file">The file metadata.</param>
    /// <param name="version">The file version metadata; NULL states no evaluation</param>
    private static void GetFileContentBySP(CSharedTempStream outStream, FileMetadataSql file, FileVersionMetadataSql version = null)
    {
      // Copy buffer for the SharePoint API stream.
      byte[] buffer = new byte[4096];
      int actBytesNum;

      // The current file is opened as a stream with SkipVersionCheck; a version is read in full
      // with OpenBinary and wrapped in a MemoryStream.
      using (Stream stream = (version == null) ? file.GetSPFile().OpenBinaryStream(SPOpenBinaryOptions.SkipVersionCheck) : new MemoryStream(version.GetSPFileVersion().OpenBinary()))
      {
        // Bytes are not counted here; GetFileContent reports outStream.Length instead.
        while ((actBytesNum = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
          outStream.Write(buffer, 0, actBytesNum);
        }
      }
    }

    /// <summary>
    /// Get users defined in various SharePoint groups in LDAP directory.
    /// </summary>
    /// <returns>List of users' names.</returns>
    public static List<AccountProps> GetShpUsers()
    {
      // No local farm gives null, the same value that a failure returns below.
      if (SPFarm.Local == null)
      {
        return null; // internal failure
      }

      // uniqUsers is the result; tempUsers and tempSIDs are only for removing duplicates.
      var uniqUsers = new List<AccountProps>();
      var tempUsers = new HashSet<string>();
      var tempSIDs = new HashSet<string>();

      // Any exception in the farm traversal or SQL discards the users gathered so far and returns
      // null.
      try
      {
        // Walks every web service, web application and content database of the local farm.
        foreach (SPWebService contentService in new SPWebServiceCollection(SPFarm.Local))
        {
          // Null entries in the collection are skipped.
          if (contentService != null)
          {
            foreach (SPWebApplication webApp in contentService.WebApplications)
            {
              foreach (SPContentDatabase contentDB in webApp.ContentDatabases)
              {
                // One connection per content database, using that database's own connection
                // string.
                using (SqlConnection contentDBConnection = new SqlConnection(contentDB.DatabaseConnectionString))
                {
                  // Opened inside the outer try, so a failing database ends the whole traversal.
                  contentDBConnection.Open();
                  // ReadCommitted isolation for the user query.
                  using (var transaction = TransactionWithLog.InitTransaction(contentDBConnection, IsolationLevel.ReadCommitted))
                  {
                  // query users
                  using (SqlCommand contentDBCommand = new SqlCommand(
                    @"SELECT distinct u.tp_SystemID systemId, u.tp_Login login
                                    FROM Sites s,
                                      Webs w,
                                      WebMembers m,
                                      UserInfo u
                                    WHERE s.Id = w.SiteId
                                      AND w.Id = m.WebId
                                      AND s.Id = u.tp_SiteID
                                      AND m.UserId = u.tp_ID
                                      AND u.tp_DomainGroup = 0",
                    contentDBConnection, transaction))
                  {
                    // Shared timeout applies to each content database's query.
                    contentDBCommand.CommandTimeout = SqlCommandTimeout;

                      // Each row is a distinct system Id and login of a web member that is not a
                      // domain group.
                      using (var data = ExecuteCommand(contentDBCommand, CommandBehavior.Default))
                    {
                      int iId = data.GetOrdinal("systemId");
                      int iLogin = data.GetOrdinal("login");

                      while (data.Read())
                      {
                        // Rows with a NULL system Id or login are skipped.
                        if (!data.IsDBNull(iId) && !data.IsDBNull(iLogin))
                        {
                          var binarySystemId = data.GetSqlBinary(iId); // data[1]=revision, data[2]=#dashes, data[3:8]=id1, remaining=id2,id3,...
                          // AccountProps receives the login and the raw system Id bytes.
                          AccountProps nextUsr = new AccountProps(data.GetString(iLogin), binarySystemId.Value);
                          // HashSet.Add returns false for a repeat, so a user seen in several
                          // content databases is kept once, keyed by SystemUserID.
                          if (tempUsers.Add(nextUsr.SystemUserID))
                          {
                              // A user with an empty Sid is kept without Sid checking; otherwise a
                              // second account with the same Sid is dropped.
                              if (String.IsNullOrEmpty(nextUsr.Sid) || tempSIDs.Add(nextUsr.Sid))
                              {
                                uniqUsers.Add(nextUsr);
                              }
                          }
                        }
                      }
                    }
                  }
                  }
                }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Logged with a fixed message before the null return.
        Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, "User counting failed", ex);
        return null;
      }

      return uniqUsers;
    }

    /// <summary>
    /// Get Web application/site/web structure.
    /// </summary>
    /// <param name="displayOnly">Debugging flag: true = write output either to stream or console.</param>
    /// <param name="processedSites">Return number of site collections processed.</param>
    /// <param name="processedWebs">Return number of webs processed.</param>
    /// <returns>Stream with data layed out as: <level(1)><siteFlags(2)><name(var,unic)><'\0'><URL(var,unic)><'\0'></returns>
    public static MemoryStream GetWebStructure(bool displayOnly, out uint processedSites, out uint processedWebs)
    {
      // Out counters start at 0 so they hold valid values even after an early failure.
      processedSites = 0;
      processedWebs = 0;

      // Unlike GetShpUsers, a missing farm throws here instead of returning null.
      if (SPFarm.Local == null)
      {
        throw new SHPAdminObjectsInaccessibleException("SharePoint object is null");
      }

      // Initial capacity of 4 KB; the MemoryStream grows as entries are written.
      MemoryStream outStream = new MemoryStream(1024 * 4);
      // Unicode encoding makes each char written by the writer take two bytes.
      using (BinaryWriter binWriter = new BinaryWriter(outStream, Encoding.Unicode))
      {
        // Web services of the local farm, walked in the loops below.
        SPWebServiceCollection webServices = new SPWebServiceCollection(SPFarm.Local);

        // One configuration database connection serves the SiteMap query for every web
        // application.
        using (SqlConnection configDBConnection = new SqlConnection(ShpDBStringManager.GetConfigDBConnectionString()))
        {
          try
          {
            // A SqlException from this connection ends the traversal, leaving the entries already
            // written in the stream.
            configDBConnection.Open();
            using (var transaction = TransactionWithLog.InitTransaction(configDBConnection, IsolationLevel.ReadCommitted))
            {
            // query site map
            using (SqlCommand configDBCommand = new SqlCommand(
              @"SELECT Id, DatabaseId, Path FROM SiteMap WHERE ApplicationId = @AppId ORDER BY Path",
              configDBConnection, transaction))
            {
              // Shared timeout for each SiteMap query.
              configDBCommand.CommandTimeout = SqlCommandTimeout;

              // web services
              foreach (SPWebService webService in webServices)
              {
                // In display mode output goes to the console and no binary entries are written, so
                // the returned stream stays empty.
                if (displayOnly)
                  Console.Out.WriteLine("Web service: {0}, {1}, {2}", webService.TypeName, webService.Name, webService.DisplayName);

                // Web applications of the current service.
                SPWebApplicationCollection webApplications = webService.WebApplications;
                if (displayOnly)
                {
                  // Console count of web applications in display mode.
                  Console.Out.WriteLine("Web application count: {0}", webApplications.Count);
                }

                // web applications
                foreach (SPWebApplication webApp in webApplications)
                {
                  if (displayOnly)
                  {
                    // Console line for the web application in display mode.
                    Console.Out.WriteLine(
                      "Web App: {0}, {1}, {2}, {3}",
                      webApp.Name,
                      webApp.Status.ToString(),
                      webApp.OfficialFileName,
                      webApp.OfficialFileUrl);
                  }
                  else
                  {
                    // Level 0 entry: the application's display name with no URL, so the URL part
                    // is only a terminator.
                    WriteStructureEntry(
                      binWriter,
                      0,
                      webApp.Id,
                      webApp.DisplayName,
                      null);
                  }
                  // Base URL used to build site and web URLs below.
                  string responseUri = webApp.GetResponseUri(SPUrlZone.Default).ToString();

                  // query parameters
                  configDBCommand.Parameters.Clear();
                  // Selects the site collections of this application, ordered by path.
                  configDBCommand.Parameters.Add("@AppId", SqlDbType.UniqueIdentifier).Value = webApp.Id;

                  // site collections
                  using (var data = ExecuteCommand(configDBCommand, CommandBehavior.Default))
                  {
                    // Ordinals for the SiteMap columns.
                    int iId = data.GetOrdinal("Id");
                    int iDatabaseId = data.GetOrdinal("DatabaseId");
                    int iPath = data.GetOrdinal("Path");

                    while (data.Read())
                    {
                      string url = responseUri.TrimEnd(new char[] { '/' }) + data.GetString(iPath).TrimEnd(new char[] { '/' });
                      if (displayOnly)
                        Console.Out.WriteLine("  Site: [{0}]", url);
                      else
                      {
                        // Level 1 entry: site collection Id and URL with no name.
                        WriteStructureEntry(
                          binWriter,
                          1,
                          data.GetGuid(iId),
                          null,
                          url);
                      }
                      // Counted before its webs are read, so a site whose web query fails still
                      // counts.
                      processedSites++;

                      // A separate connection to the site's content database is needed because the
                      // SiteMap reader is still open on the configuration connection.
                      using (SqlConnection contentDBConnection = new SqlConnection(ShpDBStringManager.GetDBConnectionString(webApp, data.GetGuid(iDatabaseId))))
                      {
                        // A SqlException for one site is logged and the loop moves on to the next
                        // site.
                        try
                        {
                          // Opened per site collection and closed before the next SiteMap row.
                          contentDBConnection.Open();
                          // ReadCommitted isolation for the web list.
                          using (var contentTransaction = TransactionWithLog.InitTransaction(contentDBConnection, IsolationLevel.ReadCommitted))
                          {
                          // Webs of the site
                          using (SqlCommand contentDBCommand = new SqlCommand(
                            @"SELECT Id, Title, FullUrl FROM Webs WHERE SiteId = @SiteId ORDER BY FullUrl",
                            contentDBConnection, contentTransaction))
                          {
                            // Shared timeout for each per-site web query.
                            contentDBCommand.CommandTimeout = SqlCommandTimeout;

                            // query parameters
                            contentDBCommand.Parameters.Add("@SiteId", SqlDbType.UniqueIdentifier).Value = data.GetGuid(iId);

                            // Webs of the site ordered by FullUrl.
                            using (var webData = ExecuteCommand(contentDBCommand, CommandBehavior.Default))
                            {
                              int iWebId = webData.GetOrdinal("Id");
                              int iTitle = webData.GetOrdinal("Title");
                              int iFullUrl = webData.GetOrdinal("FullUrl");
                              // Each complete row writes one level 2 entry.
                              while (webData.Read())
                              {
                                // Rows with any NULL field are skipped and not counted.
                                if (!webData.IsDBNull(iWebId) && !webData.IsDBNull(iTitle) && !webData.IsDBNull(iFullUrl))
                                {
                                  string webUrl = (responseUri + webData.GetString(iFullUrl)).TrimEnd(new char[] { '/' });
                                  if (displayOnly)
                                    Console.Out.WriteLine("    Web: {0}, [{1}]", webData.GetString(iTitle), webUrl);
                                  else
                                    WriteStructureEntry(
                                      binWriter,
                                      2,
                                      webData.GetGuid(iWebId),
                                      webData.GetString(iTitle),
                                      webUrl);
                                  // Only webs with complete rows are counted.
                                  processedWebs++;
                                }
                              }
                            }
                          }
                          }
                        }
                        catch (SqlException ex)
                        {
                          // In display mode the error is also shown on the console.
                          if (displayOnly)
                            Console.Out.WriteLine("    ERROR (Exception: " + ex.Message + ")");
                          // Logged with the site URL; the SiteMap loop continues.
                          Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, "Unable to get Web Structure for Site: " + url, ex);
                        }
                      }
                    }
                  }
                }
              }
            }
            }
          }
          catch (SqlException ex)
          {
            // Console echo of the configuration database failure in display mode.
            if (displayOnly)
              Console.Out.WriteLine("    ERROR (Exception: " + ex.Message + ")");
            // The error is logged and not rethrown, so callers receive the partial stream and
            // counts.
            Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, "Unable to get Web Structure", ex);
          }
        }
      }
      // Returned after the BinaryWriter's using block has ended.
      return outStream;
    }

    /// <summary>
    /// Serialize one web structure entry (Web app/site collection/web).
    /// </summary>
    /// <param name="level">The wep/site collection/web application.</param>
    /// <param name="siteFlags">Additional identification/category. For the sake of backup its value can be generic (0).
    /// The value is used for categorisation users stored on the Backup server. E.g. on the restore processing,
    /// the administrator can add option to restore everything. But then only such a content will be restored which
    /// was backed-up with the specified value. In general this parameter can be omitted because the caller will hardly
    /// want to interpret the value in a specific manner.</param>
    private static void WriteStructureEntry(BinaryWriter bw, uint level, Guid id, string name, string url, uint siteFlags = 0)
    {
      // level and siteFlags are uint, so each is written as four little-endian bytes.
      bw.Write(level);
      bw.Write(siteFlags);
      // A null or empty name writes nothing, leaving only its terminator.
      if (!String.IsNullOrEmpty(name))
        bw.Write(name.ToCharArray());
      // The terminator is a char, so with Unicode encoding it takes two zero bytes; e.g. level 2,
      // name Docs and no URL is 4+4+8+2+2 = 20 bytes.
      bw.Write('\0');
      // URL characters follow the name terminator in the same two-byte form.
      if (!String.IsNullOrEmpty(url))
        bw.Write(url.ToCharArray());
      // Second terminator ends the entry.
      bw.Write('\0');
    }

    /// <summary>
    /// Decompose the specified URL into the content DB data tail.
    /// </summary>
    /// <param name="url">Source URL.</param>
    /// <param name="dirName">Var to save DB directory parth of the URL.</param>
    /// <param name="leafName">Var to save DB file name of the URL.</param>
    /// <remarks>
    /// http://localhost/site1/site2/file.txt => dirName=site1/site2, leafName=file.txt.
    /// http://localhost/site1/site2 => dirName=site1, leafName=site2.
    /// </remarks>
    private static void ParseURL(string url, out string dirName, out string leafName)
    {
      Uri uri = new Uri(url.TrimEnd(new char[] { '/' }));
      // For http URLs AbsolutePath starts with /, so a slash is found; a site root gives
      // AbsolutePath / at position 0.
      int slashPos = uri.AbsolutePath.LastIndexOf('/');
      // The segment after the last slash becomes leafName; for a root URL it is empty.
      leafName = (slashPos >= 0) ? uri.AbsolutePath.Substring(slashPos + 1) : uri.AbsolutePath;
      // URL-decoded so it matches the names stored in the database.
      leafName = SPHttpUtility.UrlPathDecode(leafName, false);
      // Text before the last slash with leading slashes removed; e.g. /site1/site2 gives site1,
      // and a root URL gives an empty string.
      dirName = ((slashPos >= 0) ? uri.AbsolutePath.Substring(0, slashPos) : String.Empty).TrimStart(new char[] { '/' });
      // Decoded the same way as leafName.
      dirName = SPHttpUtility.UrlPathDecode(dirName, false);
    }

    /// <summary>
    /// Hand in infinite loop while option '-pause yes' was set
    /// </summary>
    private static void CheckForPause()
    {
      // Polls the static flag once per second with no time limit; the calling thread blocks until
      // PauseExecution becomes false.
      while (PauseExecution)
      {
        Thread.Sleep(1000);
      }
    }

    /// <summary>
    /// Returns file and version in a string - for logging purpose.
    /// </summary>
    /// <param name="file">The file.</param>
    /// <param name="version">The traverse file version.</param>
    public static string FileMetadataToStr(FileMetadataSql file, FileVersionMetadataSql version = null)
    {
      // Version details are appended only when a version is given, e.g. ", Version: <label>,
      // flags: ..." after the file fields.
      return string.Format(
        "FILE; path: {0}, name: {1}, flags: {2}, modifiedBy: {3}, timeLastModified: {4}, uiVersion: {5}{6}",
        file.path,
        file.name,
        file.flags,
        file.modifiedBy,
        file.timeLastModified,
        file.uiVersion,
        (version == null) ?
          string.Empty :
          string.Format(", Version: {0}, flags: {1}, timeCreated: {2}, uiVersion: {3}",
            version.VersionLabel(), version.flags, version.timeCreated, version.uiVersion));
    }

    /// <summary>
    /// Get statistics on SharePoint Web structure.
    /// </summary>
    /// <param name="webAppsCnt">Web apllications count.</param>
    /// <param name="siteCollectionsCnt">Site collections count.</param>
    public static void GetWebStructureStats(out int webAppsCnt, out int siteCollectionsCnt)
    {
      // Out counters start at 0, so a failed site count leaves siteCollectionsCnt at 0.
      webAppsCnt = 0;
      siteCollectionsCnt = 0;

      // Throws instead of returning, like GetWebStructure.
      if (SPFarm.Local == null)
      {
        throw new SHPAdminObjectsInaccessibleException("SharePoint object is null");
      }

      SPWebServiceCollection webServices = new SPWebServiceCollection(SPFarm.Local);

      // web services
      foreach (SPWebService webService in webServices)
      {
        SPWebApplicationCollection webApplications = webService.WebApplications;
        // Application counts from all web services are summed.
        webAppsCnt += webApplications.Count;
      }

      // The site collection count comes from the configuration database, not the object model.
      using (SqlConnection configDBConnection = new SqlConnection(ShpDBStringManager.GetConfigDBConnectionString()))
      {
        try
        {
          // A SqlException from opening or querying is logged and swallowed.
          configDBConnection.Open();
          // ReadCommitted isolation for the count.
          using (var transaction = TransactionWithLog.InitTransaction(configDBConnection, IsolationLevel.ReadCommitted))
          {
          // query site map
          using (SqlCommand configDBCommand = new SqlCommand(
            @"SELECT COUNT(*) FROM SiteMap",
            configDBConnection, transaction))
          {
            // Shared timeout for the count query.
            configDBCommand.CommandTimeout = SqlCommandTimeout;
            // COUNT(*) returns an int, so the cast succeeds; the count covers every row in SiteMap
            // across all applications.
            siteCollectionsCnt = (int)configDBCommand.ExecuteScalar();
          }
          }
        }
        catch (SqlException ex)
        {
          // Logged only; webAppsCnt keeps its value and siteCollectionsCnt stays 0.
          Logger.LogError(REPORT_ERROR_CODE.DIRECT_SQL_ACCESS, "Unable to get Web Structure", ex);
        }
      }
    }

    /// <summary>
    /// Default of 600 seconds used by every command in this class unless SqlCommandTimeout is
    /// changed.
    /// </summary>
    private static int sqlCommandTimeout = 600; // in seconds (all databases of all web application may be processed in this time)
    /// <summary>
    /// Static, so one setting pauses every loop that calls CheckForPause.
    /// </summary>
    private static bool pauseExecution = false;

    /// <summary>
    /// Wraps a SqlTransaction with a random id that ties its opening and closing debug log lines
    /// together; instances come only from InitTransaction.
    /// </summary>
    internal class TransactionWithLog : IDisposable
    {
        /// <summary>
        /// Underlying SQL transaction
        /// </summary>
        private SqlTransaction transaction;

        /// <summary>
        /// Uniquie identifier for the log
        /// </summary>
        private int _id = (new Random()).Next();

        /// <summary>
        /// Ctor
        /// </summary>
        private TransactionWithLog(){}

        /// <summary>
        /// Factory
        /// </summary>
        /// <param name="contentDBConnection">undelying connection</param>
        /// <param name="isolationLevel">default isolation level</param>
        public static TransactionWithLog InitTransaction(
            SqlConnection contentDBConnection,
            IsolationLevel isolationLevel = IsolationLevel.ReadUncommitted,
            [CallerMemberName] string caller = "")
        {
            // The private constructor leaves InitTransaction as the only way to create an
            // instance.
            var tr  = new TransactionWithLog();
            // CallerMemberName fills caller with the calling method's name, e.g. "Opening
            // transaction 123 in GetWebFilesList".
            Logger.LogDbgToFile(string.Format("Opening transaction {0} in {1}", tr._id, caller));
            // Defaults to ReadUncommitted unless a level is passed.
            tr.transaction = contentDBConnection.BeginTransaction(isolationLevel);
            return tr;
        }

        /// <summary>
        /// Implicite cast to the underliying SqlTransaction
        /// </summary>
        public static implicit operator SqlTransaction(TransactionWithLog twl)
        {
            // The implicit conversion lets an instance be passed straight to the SqlCommand
            // constructor's transaction argument.
            return twl.transaction;
        }

        /// <summary>
        /// IDispose impl.
        /// </summary>
        public void Dispose()
        {
            // Disposing a SqlTransaction that was not committed rolls it back; the queries in this
            // class only read, so nothing is lost.
            transaction.Dispose();
            // Logged after disposal, with the same id as the opening line.
            Logger.LogDbgToFile(string.Format("Closing transaction {0}", _id));
        }
    }
  }
}
