using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Net.Configuration;
using System.Net.Mail;
using System.Web;

namespace PasswordstateMobile
{
	public static class Common
	{
		// The IP Address of the client that sent the current HTTP Request
		public static string GetIPAddress()
		{
			return HttpContext.Current.Request.UserHostAddress;
		}

		// Records an activity against the user held in the session
		public static void AddAuditing(string Activity, string Description, int PasswordListID, int PasswordID, int MobileClient)
		{
			var Session = HttpContext.Current.Session;

			using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["PasswordstateConnectionString"].ConnectionString))
			{
				con.Open();
				SqlCommand cmd = new SqlCommand("INSERT INTO [Auditing] (UserID, FirstName, Surname, Activity, Description, PasswordListID, PasswordID, MobileClient, DateTime) VALUES (@UserID, @FirstName, @Surname, @Activity, @Description, @PasswordListID, @PasswordID, @MobileClient, CURRENT_TIMESTAMP)", con);
				cmd.Parameters.AddWithValue("@UserID", Convert.ToString(Session["UserID"]));
				cmd.Parameters.AddWithValue("@FirstName", Convert.ToString(Session["FirstName"]));
				cmd.Parameters.AddWithValue("@Surname", Convert.ToString(Session["Surname"]));
				cmd.Parameters.AddWithValue("@Activity", Activity);
				cmd.Parameters.AddWithValue("@Description", Description);
				cmd.Parameters.AddWithValue("@PasswordListID", PasswordListID);
				cmd.Parameters.AddWithValue("@PasswordID", PasswordID);
				cmd.Parameters.AddWithValue("@MobileClient", MobileClient);
				cmd.ExecuteNonQuery();
			}
		}

		// Mails the failed login alert to the address held in [SystemSettings]
		public static void SendFailedLoginAttemptAlert(string UserID, string ClientType)
		{
			MailMessage message = new MailMessage();
			message.To.Add(SystemSettings.QuerySetting("FailedLoginAlertEmail"));
			message.Subject = "Failed Login Attempt";
			message.Body = "A login attempt for UserID '" + UserID + "' from the " + ClientType + " failed at " + GetCurrentDateTime() + ".";

			// The sender and the delivery method come from the mailSettings of Web.config; Mono's
			// SmtpClient takes only the sender and the host from there
			SmtpSection mailSettings = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
			using (SmtpClient smtp = new SmtpClient())
			{
				smtp.DeliveryMethod = mailSettings.DeliveryMethod;
				smtp.PickupDirectoryLocation = mailSettings.SpecifiedPickupDirectory.PickupDirectoryLocation;
				smtp.Send(message);
			}
		}

		public static byte[] CheckNullByte(object Value)
		{
			return Value == DBNull.Value ? new byte[0] : (byte[])Value;
		}

		public static DateTime GetCurrentDateTime()
		{
			return DateTime.Now;
		}

		// The plain value of a secret field, given its decrypted value
		public static string ExtractPasswordValue(string TableName, string KeyField, string KeyValue, string FieldName, string DecryptedValue)
		{
			return DecryptedValue;
		}
	}
}
