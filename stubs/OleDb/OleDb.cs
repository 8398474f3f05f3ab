// Stand-in for the System.Data.OleDb members that AccountController calls: Mono throws "OleDb is
// not implemented." and the SQLNCLI11 provider is a Windows DLL. Compiled into the app, so these
// types take the place of Mono's; each call is handed on to System.Data.SqlClient.
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
	public class OleDbConnection : IDisposable
	{
		internal SqlConnection SqlConnection { get; private set; }

		// The Provider= part names the OLE DB provider, which SqlClient does not take
		public OleDbConnection(string connectionString)
		{
			SqlConnection = new SqlConnection(Regex.Replace(connectionString, "Provider=[^;]*;", "", RegexOptions.IgnoreCase));
		}

		public void Open() { SqlConnection.Open(); }
		public void Close() { SqlConnection.Close(); }
		public void Dispose() { SqlConnection.Dispose(); }
	}

	public class OleDbParameterCollection : List<object>
	{
		public void AddWithValue(string parameterName, object value) { Add(value); }
	}

	public class OleDbCommand : IDisposable
	{
		private readonly string commandText;
		private readonly OleDbConnection connection;

		public OleDbParameterCollection Parameters { get; private set; }

		public OleDbCommand(string commandText, OleDbConnection connection)
		{
			this.commandText = commandText;
			this.connection = connection;
			Parameters = new OleDbParameterCollection();
		}

		// OleDb parameters are positional: each '?' takes the parameter of its position
		public int ExecuteNonQuery()
		{
			int position = 0;
			using (SqlCommand cmd = new SqlCommand(Regex.Replace(commandText, @"\?", m => "@p" + position++), connection.SqlConnection))
			{
				for (int i = 0; i < Parameters.Count; i++)
				{
					cmd.Parameters.AddWithValue("@p" + i, Parameters[i]);
				}
				return cmd.ExecuteNonQuery();
			}
		}

		public void Dispose() { }
	}
}
