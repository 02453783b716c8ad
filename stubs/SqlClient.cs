// Stand-in for SQL Server's client, System.Data.SqlClient: only the members that SqlUtil calls,
// each handing on to SQLite through Microsoft.Data.Sqlite, which runs the queries for real. No SQL
// Server runs on these machines; README.md names this stand-in.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlTypes;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
  /// <summary>
  /// A connection to a database file; the connection string is SQLite's ("Data Source=FILE").
  /// </summary>
  public sealed class SqlConnection : IDisposable
  {
    internal readonly SqliteConnection connection;

    public SqlConnection(string connectionString)
    {
      connection = new SqliteConnection(connectionString);
    }

    /// <summary>
    /// Opens the database. A file that isn't there is an error, as a server that can't be reached.
    /// </summary>
    public void Open()
    {
      if (!File.Exists(connection.DataSource))
        throw new SqlException("Cannot open database '" + connection.DataSource + "': there is no such file", null);
      SqlException.Run(() => { connection.Open(); return true; });
    }

    public SqlTransaction BeginTransaction(IsolationLevel isolationLevel)
    {
      return new SqlTransaction(SqlException.Run(() => connection.BeginTransaction(isolationLevel)));
    }

    public void Dispose()
    {
      connection.Dispose();
    }
  }

  /// <summary>
  /// A transaction; disposed without a commit, it rolls back.
  /// </summary>
  public sealed class SqlTransaction : IDisposable
  {
    internal readonly SqliteTransaction transaction;

    internal SqlTransaction(SqliteTransaction transaction)
    {
      this.transaction = transaction;
    }

    public void Dispose()
    {
      transaction.Dispose();
    }
  }

  /// <summary>
  /// A T-SQL command, run by SQLite once the forms that SQLite rejects are turned into its own.
  /// </summary>
  public sealed class SqlCommand : IDisposable
  {
    private readonly SqliteCommand command;

    public SqlCommand(string cmdText, SqlConnection connection, SqlTransaction transaction)
    {
      command = new SqliteCommand(ToSqlite(cmdText), connection.connection, transaction.transaction);
      Parameters = new SqlParameterCollection(command.Parameters);
    }

    /// <summary>
    /// Seconds that a command may wait.
    /// </summary>
    public int CommandTimeout { get { return command.CommandTimeout; } set { command.CommandTimeout = value; } }

    public SqlParameterCollection Parameters { get; private set; }

    public SqlDataReader ExecuteReader(CommandBehavior behavior)
    {
      return new SqlDataReader(SqlException.Run(() => command.ExecuteReader(behavior)));
    }

    /// <summary>
    /// The first column of the first row. SQLite gives every integer as a long, where SQL Server
    /// gives COUNT(*) as an int.
    /// </summary>
    public object ExecuteScalar()
    {
      object value = SqlException.Run(() => command.ExecuteScalar());
      return (value is long) ? (object)(int)(long)value : value;
    }

    public void Dispose()
    {
      command.Dispose();
    }

    /// <summary>
    /// Turns the T-SQL forms that SQLite rejects into SQLite's: the empty binary literal 0x into X'',
    /// ISNULL( into IFNULL(, and SELECT TOP n into the same (sub)query with LIMIT n at its end.
    /// </summary>
    private static string ToSqlite(string sql)
    {
      sql = Regex.Replace(sql, @"\b0x(?![0-9A-Fa-f])", "X''");
      sql = Regex.Replace(sql, @"\bISNULL\(", "IFNULL(", RegexOptions.IgnoreCase);
      Match top;
      while ((top = Regex.Match(sql, @"\bSELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase)).Success)
      {
        // the (sub)query ends before the parenthesis that closes around it, or with the text
        int end = top.Index + top.Length;
        for (int depth = 0; end < sql.Length; end++)
        {
          if (sql[end] == '(')
            depth++;
          else if ((sql[end] == ')') && (depth-- == 0))
            break;
        }
        sql = sql.Substring(0, top.Index) + "SELECT " + sql.Substring(top.Index + top.Length, end - top.Index - top.Length) +
          " LIMIT " + top.Groups[1].Value + sql.Substring(end);
      }
      return sql;
    }
  }

  /// <summary>
  /// The parameters of a command. SQLite binds each value by its own type, whatever the SqlDbType:
  /// a Guid as upper-case text, a DateTime as its text.
  /// </summary>
  public sealed class SqlParameterCollection : IEnumerable<SqlParameter>
  {
    private readonly SqliteParameterCollection parameters;

    internal SqlParameterCollection(SqliteParameterCollection parameters)
    {
      this.parameters = parameters;
    }

    public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
    {
      SqliteParameter parameter = new SqliteParameter { ParameterName = parameterName };
      parameters.Add(parameter);
      return new SqlParameter(parameter);
    }

    public void Clear()
    {
      parameters.Clear();
    }

    public IEnumerator<SqlParameter> GetEnumerator()
    {
      foreach (SqliteParameter parameter in parameters)
        yield return new SqlParameter(parameter);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }

  /// <summary>
  /// A parameter of a command.
  /// </summary>
  public sealed class SqlParameter
  {
    private readonly SqliteParameter parameter;

    internal SqlParameter(SqliteParameter parameter)
    {
      this.parameter = parameter;
    }

    public string ParameterName { get { return parameter.ParameterName; } }

    public object Value { get { return parameter.Value; } set { parameter.Value = value; } }

    /// <summary>
    /// The value as the server takes it; SQLite takes the value itself.
    /// </summary>
    public object SqlValue { get { return parameter.Value; } }
  }

  /// <summary>
  /// The rows that a command reads.
  /// </summary>
  public sealed class SqlDataReader : IDisposable
  {
    private readonly SqliteDataReader reader;

    internal SqlDataReader(SqliteDataReader reader)
    {
      this.reader = reader;
    }

    public int GetOrdinal(string name)
    {
      return reader.GetOrdinal(name);
    }

    public bool Read()
    {
      return SqlException.Run(() => reader.Read());
    }

    public bool IsDBNull(int i)
    {
      return reader.IsDBNull(i);
    }

    public Guid GetGuid(int i)
    {
      return reader.GetGuid(i);
    }

    public string GetString(int i)
    {
      return reader.GetString(i);
    }

    public int GetInt32(int i)
    {
      return reader.GetInt32(i);
    }

    public byte GetByte(int i)
    {
      return reader.GetByte(i);
    }

    public bool GetBoolean(int i)
    {
      return reader.GetBoolean(i);
    }

    public DateTime GetDateTime(int i)
    {
      return reader.GetDateTime(i);
    }

    /// <summary>
    /// Copies up to length bytes of a blob, from dataIndex on, into buffer; 0 past its end.
    /// </summary>
    public long GetBytes(int i, long dataIndex, byte[] buffer, int bufferIndex, int length)
    {
      return reader.GetBytes(i, dataIndex, buffer, bufferIndex, length);
    }

    public SqlBinary GetSqlBinary(int i)
    {
      return new SqlBinary(reader.GetFieldValue<byte[]>(i));
    }

    public void Dispose()
    {
      reader.Dispose();
    }
  }

  /// <summary>
  /// An error that the database gave.
  /// </summary>
  public sealed class SqlException : DbException
  {
    internal SqlException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Runs a call on SQLite, its errors turned into SqlException.
    /// </summary>
    internal static T Run<T>(Func<T> call)
    {
      try
      {
        return call();
      }
      catch (SqliteException ex)
      {
        throw new SqlException(ex.Message, ex);
      }
    }
  }
}
