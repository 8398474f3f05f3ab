/*
 * Serves system-wide settings as static properties, each a thin wrapper over QuerySetting, which
 * opens a new connection from the PasswordstateConnectionString entry, selects the named column
 * and returns it as text. The integer properties parse that text with Convert.ToInt32. Nothing is
 * cached, so each property read costs one database round trip and sees the current value.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;

namespace PasswordstateMobile
{
	// System wide settings, read from the one row of [SystemSettings] each time they are used
	public static class SystemSettings
	{
		public static string MaintenanceModeUserID { get { return QuerySetting("MaintenanceModeUserID"); } }
		public static int MobileBrutForceAttempts { get { return Convert.ToInt32(QuerySetting("MobileBrutForceAttempts")); } }
		public static string YubicoClientID { get { return QuerySetting("YubicoClientID"); } }
		public static string YubicoSecretKey { get { return QuerySetting("YubicoSecretKey"); } }
		public static string YubicoAPIUrl { get { return QuerySetting("YubicoAPIUrl"); } }
		public static int TOTPMaxClockDrift { get { return Convert.ToInt32(QuerySetting("TOTPMaxClockDrift")); } }
		public static int HOTPLookAheadWindowSize { get { return Convert.ToInt32(QuerySetting("HOTPLookAheadWindowSize")); } }

		public static string QuerySetting(string ColumnName)
		{
			using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["PasswordstateConnectionString"].ConnectionString))
			{
				con.Open();
				SqlCommand cmd = new SqlCommand("SELECT " + ColumnName + " FROM [SystemSettings]", con);
				return Convert.ToString(cmd.ExecuteScalar());
			}
		}
	}
}
