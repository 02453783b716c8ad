using System;
using System.Buffers.Binary;
using System.Text;

namespace SOLVEREN
{
  /// <summary>
  /// User of the farm.
  /// </summary>
  internal class AccountProps
  {
    public string Login { get; private set; }
    /// <summary>
    /// The system id in hex.
    /// </summary>
    public string SystemUserID { get; private set; }
    /// <summary>
    /// Text of the Windows SID in the system id ("S-1-5-21-..."); empty when it holds none.
    /// </summary>
    public string Sid { get; private set; }

    public AccountProps(string login, byte[] systemId)
    {
      Login = login;
      SystemUserID = Convert.ToHexString(systemId);
      Sid = SidToString(systemId);
    }

    /// <summary>
    /// A SID is the revision, the count of sub-authorities, a 6-byte big-endian authority, then that
    /// many 32-bit little-endian sub-authorities, and nothing more.
    /// </summary>
    private static string SidToString(byte[] sid)
    {
      if ((sid.Length < 8) || (sid.Length != 8 + 4 * sid[1]))
        return string.Empty;
      long authority = 0;
      for (int i = 2; i < 8; i++)
        authority = (authority << 8) | sid[i];
      StringBuilder text = new StringBuilder(string.Format("S-{0}-{1}", sid[0], authority));
      for (int i = 8; i < sid.Length; i += 4)
        text.Append('-').Append(BinaryPrimitives.ReadUInt32LittleEndian(sid.AsSpan(i)));
      return text.ToString();
    }
  }
}
