// Stand-in for SQL Server, which can't be had here: a small TDS server for System.Data.SqlClient with Encrypt off.
// It keeps its tables in memory and answers only the statements that src/MainWindow.xaml.cs builds; anything else gets an error.
// Start: dotnet run --project stubs/SqlServer -- <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
  public class SqlError : Exception
  {
    public int m_nNumber;

    public SqlError(int nNumber, string sMessage) : base(sMessage)
    {
      this.m_nNumber = nNumber;
    }
  }

  public class Server
  {
    private const string m_sWhere = @"SELECT \* FROM INFORMATION_SCHEMA\.TABLES WHERE TABLE_SCHEMA = '((?:[^']|'')*)' AND\s+TABLE_NAME = '((?:[^']|'')*)'";
    private TcpListener m_objListener;
    //Each table by its schema.table name in lower case: its varchar columns and its rows
    private Dictionary<string, Tuple<List<string>, List<string[]>>> m_objTables = new Dictionary<string, Tuple<List<string>, List<string[]>>>();

    public int Port => ((IPEndPoint)this.m_objListener.LocalEndpoint).Port;

    public static void Main(string[] args)
    {
      Server objServer = new Server(int.Parse(args[0]));
      Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + objServer.Port);
      Thread.Sleep(Timeout.Infinite);
    }

    public Server(int nPort)
    {
      this.m_objListener = new TcpListener(IPAddress.Loopback, nPort);
      this.m_objListener.Start();
      new Thread(() =>
      {
        while (true)
        {
          TcpClient objClient = this.m_objListener.AcceptTcpClient();
          new Thread(() => this.Serve(objClient)) { IsBackground = true }.Start();
        }
      }) { IsBackground = true }.Start();
    }

    private void Serve(TcpClient objClient)
    {
      using (NetworkStream objStream = objClient.GetStream())
      {
        try
        {
          while (true)
          {
            //A message is one or more packets, the last one with status bit 0x01
            MemoryStream objMessage = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
              objStream.ReadExactly(header);
              byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
              objStream.ReadExactly(body);
              objMessage.Write(body);
            } while ((header[1] & 0x01) == 0);

            byte[] reply = this.Answer(header[0], objMessage.ToArray());
            for (int nOffset = 0; reply != null && nOffset < reply.Length; nOffset += 4088)
            {
              int nLength = Math.Min(4088, reply.Length - nOffset);
              byte nStatus = (byte)(nOffset + nLength == reply.Length ? 1 : 0);
              objStream.Write(new byte[] { 0x04, nStatus, (byte)((nLength + 8) >> 8), (byte)(nLength + 8), 0, 0, 1, 0 });
              objStream.Write(reply, nOffset, nLength);
            }
          }
        }
        catch (IOException)
        {
        }
      }
    }

    private byte[] Answer(byte nType, byte[] data)
    {
      MemoryStream objReply = new MemoryStream();
      BinaryWriter w = new BinaryWriter(objReply);
      if (nType == 0x12)
      {
        //PRELOGIN: VERSION and ENCRYPTION (0x02, not supported, so no TLS)
        return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 };
      }
      else if (nType == 0x10)
      {
        //LOGIN7: any login is taken
        string sProgram = "Stand-in";
        w.Write((byte)0xAD);
        w.Write((ushort)(10 + 2 * sProgram.Length));
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        WriteText(w, sProgram, true);
        w.Write(new byte[] { 16, 0, 0, 0 });
        WriteDone(w, 0, 0);
      }
      else if (nType == 0x01)
      {
        //SQL batch: the ALL_HEADERS block, then UTF-16 text
        int nHeaders = BitConverter.ToInt32(data, 0);
        try
        {
          lock (this.m_objTables)
          {
            this.Run(Encoding.Unicode.GetString(data, nHeaders, data.Length - nHeaders), w);
          }
        }
        catch (SqlError ex)
        {
          w.Write((byte)0xAA);
          w.Write((ushort)(4 + 1 + 1 + 2 + 2 * ex.Message.Length + 1 + 2 * "Stand-in".Length + 1 + 4));
          w.Write(ex.m_nNumber);
          w.Write((byte)1);
          w.Write((byte)16);
          WriteText(w, ex.Message, false);
          WriteText(w, "Stand-in", true);
          WriteText(w, "", true);
          w.Write(1);
          WriteDone(w, 0x02, 0);
        }
      }
      else
      {
        return null;
      }
      return objReply.ToArray();
    }

    //The batch is Use <db>; and then one statement in the form that DataTransferWorker_DoWork builds
    private void Run(string sBatch, BinaryWriter w)
    {
      // Use <db> is stripped and ignored here, so every database name shares one set of tables;
      // SQL Server switches to that database and fails if it does not exist.
      string sStatement = Regex.Replace(sBatch, @"^\s*Use\s+[^;]*;", "", RegexOptions.IgnoreCase).Trim();
      Match m;
      if ((m = Find(sStatement, @"^if Exists\(" + m_sWhere + @"\)\s*Begin\s+Drop table\s+([^;]+);\s*End$")).Success)
      {
        if (this.Exists(m))
        {
          this.Table(m.Groups[3].Value);
          this.m_objTables.Remove(Key(m.Groups[3].Value));
        }
        WriteDone(w, 0, 0);
      }
      else if ((m = Find(sStatement, "^" + m_sWhere + "$")).Success)
      {
        List<string[]> rows = new List<string[]>();
        if (this.Exists(m))
        {
          rows.Add(new string[] { Unquote(m.Groups[1].Value), Unquote(m.Groups[2].Value) });
        }
        // Only TABLE_SCHEMA and TABLE_NAME are returned, while SQL Server's
        // INFORMATION_SCHEMA.TABLES also has TABLE_CATALOG and TABLE_TYPE; code that only counts
        // rows sees no difference.
        WriteResult(w, new List<string> { "TABLE_SCHEMA", "TABLE_NAME" }, rows);
      }
      else if ((m = Find(sStatement, @"^Create Table\s+(\S+?)\s*\((.*)\)\s*ON \[PRIMARY\]$")).Success)
      {
        if (this.m_objTables.ContainsKey(Key(m.Groups[1].Value)))
        {
          throw new SqlError(2714, "There is already an object named '" + m.Groups[1].Value + "' in the database.");
        }
        // Only columns followed by varchar( are kept, so the IDENTITY key column and the primary
        // key constraint are not created and never filled, unlike SQL Server, which numbers each
        // inserted row.
        this.m_objTables[Key(m.Groups[1].Value)] = Tuple.Create(Names(m.Groups[2].Value, @"\s+varchar\("), new List<string[]>());
        WriteDone(w, 0, 0);
      }
      else if ((m = Find(sStatement, @"^insert into\s+(\S+?)\s*\((.*?)\)\s*VALUES\s*\((.*)\)$")).Success)
      {
        Tuple<List<string>, List<string[]>> table = this.Table(m.Groups[1].Value);
        int[] positions = Positions(table, Names(m.Groups[2].Value, ""));
        string[] values = Regex.Matches(m.Groups[3].Value, "'((?:[^']|'')*)'").Select(v => Unquote(v.Groups[1].Value)).ToArray();
        if (values.Length != positions.Length)
        {
          throw new SqlError(109, "The number of values does not match the number of columns in the INSERT statement.");
        }
        string[] row = new string[table.Item1.Count];
        for (int i = 0; i < values.Length; i++)
        {
          row[positions[i]] = values[i];
        }
        // Values are stored whole with no length check, whereas SQL Server rejects a string longer
        // than its varchar(255) column with a truncation error.
        table.Item2.Add(row);
        WriteDone(w, 0x10, 1);
      }
      else if ((m = Find(sStatement, @"^select\s+(.*?)\s+from\s+(\S+)\s+with\(nolock\)$")).Success)
      {
        Tuple<List<string>, List<string[]>> table = this.Table(m.Groups[2].Value);
        List<string> columns = Names(m.Groups[1].Value, "");
        int[] positions = Positions(table, columns);
        WriteResult(w, columns, table.Item2.Select(r => positions.Select(p => r[p]).ToArray()).ToList());
      }
      else
      {
        throw new SqlError(102, "The stand-in does not handle this statement: " + sStatement);
      }
    }

    private static Match Find(string sText, string sPattern)
    {
      return Regex.Match(sText, sPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    private static string Key(string sName)
    {
      return sName.Replace("[", "").Replace("]", "").ToLowerInvariant();
    }

    private static string Unquote(string sValue)
    {
      return sValue.Replace("''", "'");
    }

    //The [quoted] names in a list, each followed by sFollowing
    private static List<string> Names(string sList, string sFollowing)
    {
      return Regex.Matches(sList, @"\[((?:[^\]]|\]\])*)\]" + sFollowing).Select(n => n.Groups[1].Value.Replace("]]", "]")).ToList();
    }

    private bool Exists(Match m)
    {
      return this.m_objTables.ContainsKey((Unquote(m.Groups[1].Value) + "." + Unquote(m.Groups[2].Value)).ToLowerInvariant());
    }

    private Tuple<List<string>, List<string[]>> Table(string sName)
    {
      if (!this.m_objTables.ContainsKey(Key(sName)))
      {
        throw new SqlError(208, "Invalid object name '" + sName + "'.");
      }
      return this.m_objTables[Key(sName)];
    }

    private static int[] Positions(Tuple<List<string>, List<string[]>> table, List<string> columns)
    {
      return columns.Select(c =>
      {
        int nPosition = table.Item1.FindIndex(t => string.Equals(t, c, StringComparison.OrdinalIgnoreCase));
        return nPosition >= 0 ? nPosition : throw new SqlError(207, "Invalid column name '" + c + "'.");
      }).ToArray();
    }

    //B_VARCHAR (a byte of length) or US_VARCHAR (two bytes), in characters, then UTF-16
    private static void WriteText(BinaryWriter w, string sText, bool bByteLength)
    {
      if (bByteLength)
      {
        w.Write((byte)sText.Length);
      }
      else
      {
        w.Write((ushort)sText.Length);
      }
      w.Write(Encoding.Unicode.GetBytes(sText));
    }

    private static void WriteDone(BinaryWriter w, ushort nStatus, long nCount)
    {
      w.Write((byte)0xFD);
      w.Write(nStatus);
      w.Write((ushort)0);
      w.Write(nCount);
    }

    //COLMETADATA with every column NVARCHAR(4000), the ROWs, then DONE with the count
    private static void WriteResult(BinaryWriter w, List<string> columns, List<string[]> rows)
    {
      w.Write((byte)0x81);
      w.Write((ushort)columns.Count);
      foreach (string sColumn in columns)
      {
        w.Write(0);
        w.Write((ushort)1);
        w.Write((byte)0xE7);
        // SQL Server would describe each column by its declared varchar type and collation instead
        // of this fixed description.
        w.Write((ushort)8000);
        w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
        WriteText(w, sColumn, true);
      }
      foreach (string[] row in rows)
      {
        w.Write((byte)0xD1);
        foreach (string sValue in row)
        {
          byte[] value = sValue == null ? null : Encoding.Unicode.GetBytes(sValue);
          w.Write((ushort)(value == null ? 0xFFFF : value.Length));
          w.Write(value ?? new byte[0]);
        }
      }
      WriteDone(w, 0x10, rows.Count);
    }
  }
}
