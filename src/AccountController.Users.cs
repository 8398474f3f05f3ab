using System;
using System.Configuration;
using System.Data.SqlClient;

namespace PasswordstateMobile
{
	public partial class AccountController
	{
		// The UserID as stored, matched without regard to case, else ""
		public string GetCorrectUserID(string UserID)
		{
			return QueryUserAccountsValue("SELECT UserID FROM [UserAccounts] WHERE UserID = @Value", UserID);
		}

		// The UserID of the account with this RADIUS user name, else ""
		public string QueryUsersRADIUSName(string RADIUSUserName)
		{
			return QueryUserAccountsValue("SELECT UserID FROM [UserAccounts] WHERE RADIUSUserName = @Value", RADIUSUserName);
		}

		private string QueryUserAccountsValue(string SQL, string Value)
		{
			using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["PasswordstateConnectionString"].ConnectionString))
			{
				con.Open();
				SqlCommand cmd = new SqlCommand(SQL, con);
				cmd.Parameters.AddWithValue("@Value", Value);
				return Convert.ToString(cmd.ExecuteScalar());
			}
		}

		// A policy row for the user that sets the mobile home page or max records overrides the
		// values loaded from the user's account
		public void QueryUserAccountPolicySettings(string UserID)
		{
			using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["PasswordstateConnectionString"].ConnectionString))
			{
				con.Open();
				SqlCommand cmd = new SqlCommand("SELECT MobileHomePage, MobileMaxRecords FROM [UserAccountPolicies] WHERE UserID = @UserID", con);
				cmd.Parameters.AddWithValue("@UserID", UserID);

				SqlDataReader dr = cmd.ExecuteReader();
				while (dr.Read())
				{
					if (dr["MobileHomePage"].ToString() != "")
					{
						Session["MobileHomePage"] = dr["MobileHomePage"].ToString();
					}
					if (dr["MobileMaxRecords"].ToString() != "")
					{
						Session["MobileMaxRecords"] = dr["MobileMaxRecords"].ToString();
					}
				}
				dr.Dispose();
			}
		}
	}
}
