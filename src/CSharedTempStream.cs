using System.IO;

namespace SOLVEREN
{
  /// <summary>
  /// Stream over a temporary file, which is deleted when the stream is disposed.
  /// </summary>
  internal class CSharedTempStream : FileStream
  {
    public CSharedTempStream()
      : base(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, 4096, FileOptions.DeleteOnClose)
    {
    }
  }
}
