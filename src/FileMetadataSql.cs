using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace SOLVEREN
{
  /// <summary>
  /// File of a content DB.
  /// </summary>
  internal class FileMetadataSql
  {
    public Guid Id { get; private set; }
    /// <summary>
    /// Older versions of the file.
    /// </summary>
    public List<FileVersionMetadataSql> Versions { get; set; }

    public Guid dbId;
    /// <summary>
    /// URL of the file's folder.
    /// </summary>
    public string path;
    public string name;
    public int uiVersion;
    public byte level;
    public int size;
    public int flags;
    public DateTime timeLastModified;
    public byte setupPathVersion;
    public string setupPath;
    public string modifiedBy;

    /// <summary>
    /// Ctor; the data are filled later by FillData.
    /// </summary>
    public FileMetadataSql(Guid id)
    {
      Id = id;
      Versions = new List<FileVersionMetadataSql>();
    }

    public FileMetadataSql(Guid id, Guid dbId, string path, string name, int uiVersion, byte level, int size, int flags,
      DateTime timeLastModified, byte setupPathVersion, string setupPath, string modifiedBy)
      : this(id)
    {
      FillData(dbId, path, name, uiVersion, level, size, flags, timeLastModified, setupPathVersion, setupPath, modifiedBy);
    }

    public void FillData(Guid dbId, string path, string name, int uiVersion, byte level, int size, int flags,
      DateTime timeLastModified, byte setupPathVersion, string setupPath, string modifiedBy)
    {
      this.dbId = dbId;
      this.path = path;
      this.name = name;
      this.uiVersion = uiVersion;
      this.level = level;
      this.size = size;
      this.flags = flags;
      this.timeLastModified = timeLastModified;
      this.setupPathVersion = setupPathVersion;
      this.setupPath = setupPath;
      this.modifiedBy = modifiedBy;
    }

    /// <summary>
    /// The file through the SharePoint object model.
    /// </summary>
    public SPFile GetSPFile()
    {
      string url = path + "/" + name;
      using (SPSite spSite = new SPSite(url))
      {
        return spSite.OpenWeb().GetFile(url);
      }
    }
  }
}
