using System;
using System.IO;

namespace SOLVEREN
{
  /// <summary>
  /// Verbosity of the log.
  /// </summary>
  internal enum Verbosity
  {
    Error,
    Debug
  }

  /// <summary>
  /// Codes of the reported errors.
  /// </summary>
  internal enum REPORT_ERROR_CODE
  {
    DIRECT_SQL_ACCESS
  }

  /// <summary>
  /// Error and debug log: errors to standard error and to the log file, debug lines to the log file.
  /// </summary>
  internal static class Logger
  {
    /// <summary>
    /// Debug turns the debug lines on.
    /// </summary>
    public static Verbosity maxVerbosity = Verbosity.Error;
    /// <summary>
    /// Path of the log file (option -log); null for none.
    /// </summary>
    public static string logFile = null;

    private static int indentation = 0;
    private static readonly object sync = new object();

    /// <summary>
    /// Log an error: the code, the message and the exception's message, in one line.
    /// </summary>
    public static void LogError(REPORT_ERROR_CODE code, string message, Exception ex)
    {
      string line = string.Format("{0}: {1}: {2}", code, message, ex.Message);
      lock (sync)
      {
        Console.Error.WriteLine(line);
        if (logFile != null)
          File.AppendAllText(logFile, line + Environment.NewLine);
      }
    }

    /// <summary>
    /// At Debug verbosity, write the line to the log file, indented by the current indentation.
    /// </summary>
    public static void LogDbgToFile(string line)
    {
      if ((maxVerbosity != Verbosity.Debug) || (logFile == null))
        return;
      lock (sync)
      {
        File.AppendAllText(logFile, new string(' ', 2 * indentation) + line + Environment.NewLine);
      }
    }

    /// <summary>
    /// Move the indentation of the debug lines by the specified steps.
    /// </summary>
    public static void ShiftIndentation(int steps)
    {
      lock (sync)
      {
        indentation += steps;
      }
    }
  }
}
