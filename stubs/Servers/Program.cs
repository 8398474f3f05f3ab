// Starts the stand-ins the app talks to: the SQL Server stand-in (TdsServer) on a fresh SQLite
// file made from the given .sql files, and a stand-in for the Yubico OTP validation service
// (a sign-in service that can't be had here).
// Arguments: tdsPort databaseFile yubicoPort yubicoClientID yubicoAPIKey sqlFile...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

static class Program
{
	static void Main(string[] args)
	{
		File.Delete(args[1]);
		string connectionString = new SqliteConnectionStringBuilder { DataSource = args[1] }.ToString();
		using (SqliteConnection db = TdsServer.Open(connectionString))
		{
			foreach (string sqlFile in args.Skip(5))
			{
				using SqliteCommand cmd = db.CreateCommand();
				cmd.CommandText = File.ReadAllText(sqlFile);
				cmd.ExecuteNonQuery();
			}
		}
		TdsServer.Start(int.Parse(args[0]), connectionString);
		ServeYubico(int.Parse(args[2]), args[3], Convert.FromBase64String(args[4]));
	}

	// Answers in the service's key=value lines: the HMAC-SHA1 signature h over the other
	// parameters (sorted by name) must be the client's, and a well-formed OTP counts once; the
	// reply is signed the same way
	static void ServeYubico(int port, string clientID, byte[] apiKey)
	{
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		listener.Start();
		HashSet<string> seen = new HashSet<string>();
		string Sign(string pairs) => Convert.ToBase64String(HMACSHA1.HashData(apiKey, Encoding.ASCII.GetBytes(pairs)));
		while (true)
		{
			HttpListenerContext context = listener.GetContext();
			var query = context.Request.QueryString;
			string otp = query["otp"] ?? "";
			string signed = string.Join("&", query.AllKeys.Where(k => k != "h").OrderBy(k => k, StringComparer.Ordinal).Select(k => k + "=" + query[k]));
			string status = query["id"] != clientID ? "NO_SUCH_CLIENT"
				: query["h"] != Sign(signed) ? "BAD_SIGNATURE"
				: !Regex.IsMatch(otp, "^[cbdefghijklnrtuv]{32,48}$") ? "BAD_OTP"
				: !seen.Add(otp) ? "REPLAYED_OTP" : "OK";
			string reply = "nonce=" + query["nonce"] + "&otp=" + otp + "&status=" + status + "&t=" + DateTime.UtcNow.ToString("o");
			byte[] body = Encoding.ASCII.GetBytes("h=" + Sign(reply) + "\r\n" + reply.Replace("&", "\r\n") + "\r\n");
			context.Response.OutputStream.Write(body);
			context.Response.Close();
		}
	}
}
