using System;
using Microsoft.SharePoint;

namespace SOLVEREN
{
  /// <summary>
  /// Version of a file.
  /// </summary>
  internal class FileVersionMetadataSql
  {
    private readonly FileMetadataSql file;

    public int uiVersion;
    public byte level;
    public DateTime timeCreated;
    public int flags;
    public int size;
    public string modifiedBy;

    public FileVersionMetadataSql(FileMetadataSql file, int uiVersion, byte level, DateTime timeCreated, int flags, int size, string modifiedBy)
    {
      this.file = file;
      this.uiVersion = uiVersion;
      this.level = level;
      this.timeCreated = timeCreated;
      this.flags = flags;
      this.size = size;
      this.modifiedBy = modifiedBy;
    }

    /// <summary>
    /// SharePoint's label of the UI version: major = uiVersion / 512, minor = uiVersion % 512 (513 is "1.1").
    /// </summary>
    public string VersionLabel()
    {
      return string.Format("{0}.{1}", uiVersion / 512, uiVersion % 512);
    }

    /// <summary>
    /// This version of the file through the SharePoint object model.
    /// </summary>
    public SPFileVersion GetSPFileVersion()
    {
      return file.GetSPFile().Versions.GetVersionFromID(uiVersion);
    }
  }
}
