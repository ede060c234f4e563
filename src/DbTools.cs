/*
 * Wraps one SqlConnection: set ConnectionStr, call Connect, then use RunQuery for batches whose
 * result sets are read from m_objResultSet, or ExecuteSQL for statements without results, and
 * CloseConnection when finished.
 */
using System.Data;
using System.Data.SqlClient;

namespace DataTransfer
{
  public class DbTools
  {
    public string ConnectionStr;
    public DataSet m_objResultSet = new DataSet();
    private SqlConnection m_objConnection;

    public bool IsConnected
    {
      // False before Connect has run, and also after Open failed or the connection was closed,
      // since then the field is set but its state is not Open.
      get { return this.m_objConnection != null && this.m_objConnection.State == ConnectionState.Open; }
    }

    public void Connect()
    {
      this.m_objConnection = new SqlConnection(this.ConnectionStr);
      this.m_objConnection.Open();
    }

    public void CloseConnection()
    {
      this.m_objConnection.Close();
    }

    //Runs a batch and keeps all its result sets in m_objResultSet
    public void RunQuery(string sQuery, int nTimeout)
    {
      SqlCommand objCommand = new SqlCommand(sQuery, this.m_objConnection);
      objCommand.CommandTimeout = nTimeout;
      // A new DataSet on every call, so result sets from an earlier query are dropped rather than
      // merged with the new ones.
      this.m_objResultSet = new DataSet();
      new SqlDataAdapter(objCommand).Fill(this.m_objResultSet);
    }

    public void ExecuteSQL(string sQuery, int nTimeout)
    {
      SqlCommand objCommand = new SqlCommand(sQuery, this.m_objConnection);
      objCommand.CommandTimeout = nTimeout;
      objCommand.ExecuteNonQuery();
    }
  }
}
