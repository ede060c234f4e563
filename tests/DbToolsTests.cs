/*
 * Runs DbTools against an in-process TDS server on a free loopback port, using SQL in the forms
 * the transfer code builds. xUnit makes a new class instance for each test, so each test gets its
 * own server and tables do not carry over between tests.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DataTransfer;
using SqlServerStandIn;
using Xunit;

namespace FileToSQLServer.Tests
{
  //DbTools on the SQL Server stand-in, with the statements in the forms that DataTransferWorker_DoWork builds
  public class DbToolsTests
  {
    private const string m_sWhere = @"SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'dbo' AND  TABLE_NAME = 'People'";
    private const string m_sExists = @" Use Test;
          " + m_sWhere + @"
          ";
    private const string m_sDrop = @" Use Test;
          if Exists(" + m_sWhere + @")
          Begin
            Drop table dbo.People;
          End
          ";
    /// <summary>
    /// [Ci]]ty] is the escaped name Ci]ty; the IDENTITY key column is not varchar, so the server
    /// keeps only Name and Ci]ty.
    /// </summary>
    private const string m_sCreate = @" Use Test;
        Create Table dbo.People(
        
        [recordId_session_7] [int] IDENTITY(1,1) NOT NULL,
          [Name] varchar(255),
          [Ci]]ty] varchar(255),
        CONSTRAINT [PK_dboPeople_7] PRIMARY KEY CLUSTERED
        (
          [recordId_session_7] ASC
        ) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
        ) ON [PRIMARY]";
    private const string m_sInsert = @" Use Test;
        insert into dbo.People(
          [Name],
          [Ci]]ty]) VALUES (
          '{0}',
          '{1}')";
    /// <summary>
    /// Selects just the two varchar columns, so each returned row has the same two-value shape as
    /// the rows array.
    /// </summary>
    private const string m_sSelect = "Use Test;\nselect \n[Name],\n[Ci]]ty]\nfrom dbo.People with(nolock)";

    /// <summary>
    /// Port 0 lets the OS pick a free port, which is then read back through Server.Port.
    /// </summary>
    private Server m_objServer = new Server(0);

    private DbTools Connect(int nPort)
    {
      DbTools objDb = new DbTools();
      objDb.ConnectionStr = "Server=127.0.0.1," + nPort + ";User ID=sa;Password=pw;Connect Timeout=3";
      objDb.Connect();
      return objDb;
    }

    [Fact]
    public void TransferInsertsEveryRowOverTwoConnections()
    {
      DbTools objDb = this.Connect(this.m_objServer.Port);
      objDb.RunQuery(m_sCreate, 4000);
      // Inserts alternate by i % 2 as if from separate worker threads: rows 0 and 2 go through the
      // first connection, row 1 through the second.
      DbTools[] threadDbs = { this.Connect(this.m_objServer.Port), this.Connect(this.m_objServer.Port) };
      string[][] rows = { new[] { "Ann", "Oslo" }, new[] { "O'Brien", "Cork" }, new[] { "Bo", "" } };
      for (int i = 0; i < rows.Length; i++)
      {
        // Doubling quotes sends O'Brien as 'O''Brien' and the server undoes it, so the value read
        // back matches; the empty City is sent as '' and comes back as an empty string, not
        // DBNull.
        threadDbs[i % 2].ExecuteSQL(string.Format(m_sInsert, rows[i].Select(v => v.Replace("'", "''")).ToArray()), 4000);
      }

      objDb.RunQuery(m_sSelect, 4000);
      Assert.Equal(rows, objDb.m_objResultSet.Tables[0].Rows.Cast<DataRow>().Select(r => r.ItemArray.Cast<string>().ToArray()));
    }

    [Fact]
    public void ExistenceCheckFollowsCreateAndRecreateDrop()
    {
      DbTools objDb = this.Connect(this.m_objServer.Port);
      objDb.RunQuery(m_sExists, 4000);
      Assert.Empty(objDb.m_objResultSet.Tables[0].Rows);
      objDb.RunQuery(m_sCreate, 4000);
      objDb.RunQuery(m_sExists, 4000);
      Assert.Single(objDb.m_objResultSet.Tables[0].Rows);
      objDb.RunQuery(m_sDrop, 4000);
      objDb.RunQuery(m_sExists, 4000);
      Assert.Empty(objDb.m_objResultSet.Tables[0].Rows);
    }

    [Fact]
    public void ErrorsComeOutAsExceptions()
    {
      DbTools objDb = this.Connect(this.m_objServer.Port);
      objDb.RunQuery(m_sCreate, 4000);
      SqlException ex = Assert.Throws<SqlException>(() => objDb.RunQuery(m_sCreate, 4000));
      Assert.Equal("There is already an object named 'dbo.People' in the database.", ex.Message);

      // Binding port 0 and stopping again gives a port with nothing listening, so Connect has to
      // fail within the 3-second Connect Timeout.
      TcpListener objFreePort = new TcpListener(IPAddress.Loopback, 0);
      objFreePort.Start();
      int nDeadPort = ((IPEndPoint)objFreePort.LocalEndpoint).Port;
      objFreePort.Stop();
      DbTools objDeadDb = new DbTools();
      objDeadDb.ConnectionStr = "Server=127.0.0.1," + nDeadPort + ";User ID=sa;Password=pw;Connect Timeout=3";
      Assert.Throws<SqlException>(() => objDeadDb.Connect());
      // The failed Open leaves the field set but the connection not Open, so IsConnected reports
      // false.
      Assert.False(objDeadDb.IsConnected);
    }
  }
}
