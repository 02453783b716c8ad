using System;

namespace SOLVEREN
{
  /// <summary>
  /// The URL is no web of the farm.
  /// </summary>
  internal class InvalidTargetException : Exception
  {
    public InvalidTargetException(string url) : base("Invalid target, no web at the URL: " + url)
    {
    }
  }

  /// <summary>
  /// The SharePoint administration objects can't be reached.
  /// </summary>
  internal class SHPAdminObjectsInaccessibleException : Exception
  {
    public SHPAdminObjectsInaccessibleException(string message) : base(message)
    {
    }
  }
}
