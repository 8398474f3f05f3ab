// Stand-in for SQL Server, which can't be had here: a small TDS server on 127.0.0.1 that speaks
// the part of TDS 7.4 that System.Data.SqlClient uses, and runs each statement on SQLite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

static class TdsServer
{
	public static SqliteConnection Open(string connectionString)
	{
		SqliteConnection db = new SqliteConnection(connectionString);
		db.Open();
		// SQL Server's default collation compares without regard to case
		db.CreateCollation("SQL_Latin1_General_CP1_CI_AS", (a, b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase));
		return db;
	}

	public static void Start(int port, string connectionString)
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, port);
		listener.Start();
		new Thread(() =>
		{
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => Serve(client, connectionString)) { IsBackground = true }.Start();
			}
		}) { IsBackground = true }.Start();
	}

	static void Serve(TcpClient client, string connectionString)
	{
		using (client)
		using (SqliteConnection db = Open(connectionString))
		{
			Stream stream = client.GetStream();
			try
			{
				while (true)
				{
					byte type;
					byte[] message = ReadMessage(stream, out type);
					MemoryStream reply = new MemoryStream();
					BinaryWriter w = new BinaryWriter(reply);
					if (type == 0x12)
					{
						// PRELOGIN: VERSION, then ENCRYPTION = 2 (not supported)
						w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
					}
					else if (type == 0x10)
					{
						// LOGIN7: LOGINACK, the collation ENVCHANGE, DONE
						w.Write((byte)0xAD); w.Write((ushort)(10 + 2 * 6));
						// Any LOGIN7 is acknowledged without checking its user or password, unlike
						// SQL Server, which rejects bad credentials.
						w.Write(new byte[] { 1, 0x74, 0, 0, 4 }); WriteBVarChar(w, "SQLite"); w.Write(new byte[] { 3, 0, 0, 0 });
						w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
						WriteDone(w, 0, 0);
					}
					else if (type == 0x01)
					{
						int start = BitConverter.ToInt32(message, 0);
						Execute(reply, db, Encoding.Unicode.GetString(message, start, message.Length - start), new KeyValuePair<string, object>[0]);
					}
					else if (type == 0x03)
					{
						ExecuteRpc(reply, db, message);
					}
					else
					{
						// Other message types, such as an attention, get no reply here, while SQL
						// Server acknowledges an attention with a DONE token.
						continue;
					}
					Send(stream, reply.ToArray());
				}
			}
			catch (EndOfStreamException)
			{
			}
		}
	}

	static byte[] ReadMessage(Stream stream, out byte type)
	{
		MemoryStream message = new MemoryStream();
		byte[] header = new byte[8];
		do
		{
			stream.ReadExactly(header);
			byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
			stream.ReadExactly(payload);
			message.Write(payload);
		}
		while ((header[1] & 0x01) == 0);
		type = header[0];
		return message.ToArray();
	}

	static void Send(Stream stream, byte[] data)
	{
		byte packetID = 1;
		int offset = 0;
		do
		{
			int length = Math.Min(4088, data.Length - offset);
			bool last = offset + length == data.Length;
			stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetID++, 0 });
			stream.Write(data, offset, length);
			offset += length;
		}
		while (offset < data.Length);
	}

	// RPC of sp_executesql: statement, declarations, then the named values
	static void ExecuteRpc(MemoryStream reply, SqliteConnection db, byte[] m)
	{
		int pos = BitConverter.ToInt32(m, 0);
		ushort nameLength = BitConverter.ToUInt16(m, pos);
		// The procedure name or number is skipped unread, so every RPC runs as sp_executesql,
		// whereas SQL Server runs the procedure it names.
		pos += (nameLength == 0xFFFF ? 4 : 2 + 2 * nameLength) + 2;
		List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
		while (pos < m.Length)
		{
			string name = Encoding.Unicode.GetString(m, pos + 1, 2 * m[pos]);
			pos += 1 + 2 * m[pos] + 1;
			byte type = m[pos++];
			object value = null;
			if (type == 0xE7)
			{
				ushort maxLength = BitConverter.ToUInt16(m, pos);
				pos += 7;
				MemoryStream text = new MemoryStream();
				if (maxLength == 0xFFFF)
				{
					bool isNull = BitConverter.ToUInt64(m, pos) == ulong.MaxValue;
					pos += 8;
					for (uint chunk; !isNull && (chunk = BitConverter.ToUInt32(m, pos)) != 0; pos += (int)chunk)
					{
						text.Write(m, pos + 4, (int)chunk);
						pos += 4;
					}
					pos += isNull ? 0 : 4;
					value = isNull ? null : Encoding.Unicode.GetString(text.ToArray());
				}
				else
				{
					ushort length = BitConverter.ToUInt16(m, pos);
					value = length == 0xFFFF ? null : Encoding.Unicode.GetString(m, pos + 2, length);
					pos += 2 + (length == 0xFFFF ? 0 : length);
				}
			}
			else if (type == 0x26)
			{
				int length = m[pos + 1];
				byte[] bytes = new byte[8];
				Array.Copy(m, pos + 2, bytes, 0, length);
				value = length == 0 ? null : (object)BitConverter.ToInt64(bytes, 0);
				pos += 2 + length;
			}
			else
			{
				// Only NVARCHAR and nullable integer parameters are decoded here, and any other
				// type throws, where SQL Server would accept it.
				throw new NotSupportedException("TDS parameter type 0x" + type.ToString("X2"));
			}
			parameters.Add(new KeyValuePair<string, object>(name, value));
		}

		Execute(reply, db, (string)parameters[0].Value, parameters.Skip(2));
	}

	// Results: each column as NVARCHAR(MAX) text, or VARBINARY(MAX) where its declared type names
	// BINARY or BLOB; values in PLP form
	static void Execute(MemoryStream reply, SqliteConnection db, string sql, IEnumerable<KeyValuePair<string, object>> parameters)
	{
		BinaryWriter w = new BinaryWriter(reply);
		try
		{
			using (SqliteCommand cmd = db.CreateCommand())
			{
				cmd.CommandText = sql;
				foreach (KeyValuePair<string, object> parameter in parameters)
				{
					cmd.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
				}
				// Only the first result set of the batch is returned, while SQL Server sends one
				// result set per statement.
				using (SqliteDataReader r = cmd.ExecuteReader())
				{
					if (r.FieldCount == 0)
					{
						WriteDone(w, 0x10, r.RecordsAffected);
						return;
					}
					bool[] binary = new bool[r.FieldCount];
					w.Write((byte)0x81); w.Write((ushort)r.FieldCount);
					for (int i = 0; i < r.FieldCount; i++)
					{
						string declared = r.GetDataTypeName(i).ToUpperInvariant();
						binary[i] = declared.Contains("BINARY") || declared.Contains("BLOB");
						w.Write(0); w.Write((ushort)1);
						w.Write(binary[i] ? new byte[] { 0xA5, 0xFF, 0xFF } : new byte[] { 0xE7, 0xFF, 0xFF, 0x09, 0x04, 0xD0, 0x00, 0x34 });
						WriteBVarChar(w, r.GetName(i));
					}
					int rows = 0;
					for (; r.Read(); rows++)
					{
						w.Write((byte)0xD1);
						for (int i = 0; i < r.FieldCount; i++)
						{
							if (r.IsDBNull(i))
							{
								w.Write(ulong.MaxValue);
								continue;
							}
							byte[] bytes = binary[i] ? (byte[])r.GetValue(i) : Encoding.Unicode.GetBytes(Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture));
							w.Write((ulong)bytes.Length);
							if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
							w.Write(0);
						}
					}
					WriteDone(w, 0x10, rows);
				}
			}
		}
		catch (SqliteException e)
		{
			reply.SetLength(0);
			string server = "127.0.0.1";
			w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + 2 * e.Message.Length + 1 + 2 * server.Length + 1 + 4));
			// Every failure is reported as error 50000, state 1, class 16 with SQLite's message,
			// not the number SQL Server gives for that error.
			w.Write(50000); w.Write((byte)1); w.Write((byte)16);
			w.Write((ushort)e.Message.Length); w.Write(Encoding.Unicode.GetBytes(e.Message));
			WriteBVarChar(w, server); w.Write((byte)0); w.Write(1);
			WriteDone(w, 0x02, 0);
		}
	}

	static void WriteBVarChar(BinaryWriter w, string text)
	{
		w.Write((byte)text.Length);
		w.Write(Encoding.Unicode.GetBytes(text));
	}

	static void WriteDone(BinaryWriter w, ushort status, long count)
	{
		w.Write((byte)0xFD); w.Write(status); w.Write((ushort)0); w.Write(count);
	}
}
