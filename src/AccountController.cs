/*
 * Handles mobile-client logins by one-time code or RADIUS password, answering each POST with a
 * JsonResponse that carries Success, Message and, on success, the user's mobile home page in
 * ReturnFlag. LoginYubikey loads the account row into Session, including the decrypted secret and
 * the step, drift, counter and digit settings. It then passes the code to YubicoOTPAuthentication,
 * TOTPAuthentication or HOTPAuthentication according to the stored type, and those methods read
 * their inputs from Session, so the row must be loaded first. LoginRADIUS loads server settings
 * into Session through QueryRADIUSSessionVariables before AuthenticateRADIUS, which clears them
 * again. Both actions share the session's LoginFailureCount and refuse logins once it reaches the
 * configured limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Configuration;
using System.Text;
using System.Security;
using System.Net;
using System.ServiceModel;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Ais.Net.Radius;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceModel.Security;
using System.Net.Http;
using System.Data.SqlTypes;
using Newtonsoft.Json;

namespace PasswordstateMobile
{
	public partial class AccountController : Controller
	{
		// POST: Account/LoginYubikey
		[HttpPost]
		public ActionResult LoginYubikey(string UserID, string YubiKeyPassword)
		{
			// The response starts as a failure and only a verified code sets Success, so any path
			// that falls through without changing it is reported and counted as a failed login.
			JsonResponse oJsonResponse = new JsonResponse();
			oJsonResponse.Success = false;
			oJsonResponse.Message = "Username or Code is invalid.";
			oJsonResponse.ReturnFlag = "";
			
			// Any non-empty MaintenanceModeUserID means maintenance mode. The request is answered
			// before any counting or auditing, so attempts made then never add to
			// LoginFailureCount.
			if (SystemSettings.MaintenanceModeUserID != "")
			{
				// The System is in Maintenance Mode - Stop the login process and Notify
				JsonResponse oJsonResponse2 = new JsonResponse();
				oJsonResponse2.Success = false;
				oJsonResponse2.Message = "Maintenance Mode Enabled";
				oJsonResponse2.ReturnFlag = "";

				return Json(oJsonResponse2);
			}
			else
			{
				string SQL = "";
				string ipAddress = "";

				// A quick check to ensure we have values for UserID and the YubiKeyPassword
				if (UserID == "")
				{
					// Blank fields are counted here; failed lookups and OTP checks further down are
					// counted before the Brute Force count check.
					Session["LoginFailureCount"] = Convert.ToInt32(Session["LoginFailureCount"]) + 1;
					// Convert.ToInt32 turns a missing session value into 0, so the first blank
					// attempt in a new session makes the count 1. With a limit of 5, the fifth
					// failure in the session gets the lockout message instead of the blank-field
					// message.
					oJsonResponse.Success = false;
					oJsonResponse.Message = "UserID cannot be blank.";

					// Check for Brute Force attempts
					if (Convert.ToInt32(Session["LoginFailureCount"]) >= SystemSettings.MobileBrutForceAttempts)
					{
						oJsonResponse.Success = false;
						oJsonResponse.Message = "Brute Force Lockout.";
						return Json(oJsonResponse);
					}
					else
					{
						return Json(oJsonResponse);
					}
				}
				else if (YubiKeyPassword == "")
				{
					// Same counting as the blank UserID branch. These early returns skip the
					// shared counting step at the end, so the attempt is counted exactly once,
					// here.
					Session["LoginFailureCount"] = Convert.ToInt32(Session["LoginFailureCount"]) + 1;
					oJsonResponse.Success = false;
					oJsonResponse.Message = "Password cannot be blank.";

					// Check for Brute Force attempts
					if (Convert.ToInt32(Session["LoginFailureCount"]) >= SystemSettings.MobileBrutForceAttempts)
					{
						oJsonResponse.Success = false;
						oJsonResponse.Message = "Brute Force Lockout.";
						return Json(oJsonResponse);
					}
					else
					{
						return Json(oJsonResponse);
					}
				}
				else
				{
					// Retrieve IP Address of HTTP Request
					ipAddress = Common.GetIPAddress();

					// Query back the correct UserID - we don't want to assume it was typed in correctly
					string dbUserID = GetCorrectUserID(UserID);

					// GetCorrectUserID's result is used as the stored spelling of the ID. An empty
					// string is taken to mean no such account, and this path then only records the
					// failure.
					if (dbUserID == "")
					{
						// On this path Session keeps the typed ID with placeholder names, and the
						// audit text and alert use the typed value as well.
						Session["UserID"] = UserID;
						Session["FirstName"] = "Unknown";
						Session["Surname"] = "Unknown";
						Common.AddAuditing("Login Attempt Failed", "Failed 'YubiKey' login attempt for UserID '" + UserID + "' from the IP Address '" + ipAddress + "'. This UserID is not currently recorded in the database.", 0, 0, 1);
						oJsonResponse.Message = "Incorrect Login Details. Please try again.";

						Common.SendFailedLoginAttemptAlert(UserID, "Mobile Client");

					}
					else
					{
						using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["PasswordstateConnectionString"].ConnectionString))
						{
							con.Open();

							SQL += "SELECT UserID, FirstName, Surname, MobileHomePage, MobileMaxRecords, YubiTOTPTimeStep, YubiTOTPClockDrift, YubiHOTPUserCounter, YubiHOTPOTPDigits, YubiType, YubiSecretKey, CultureInfo ";
							SQL += "FROM [UserAccounts] ";
							SQL += "WHERE UserID = @UserID ";
							// The ID is bound as a parameter rather than joined into the SQL text.
							SqlCommand cmd = new SqlCommand(SQL, con);
							cmd.Parameters.AddWithValue("@UserID", dbUserID);

							SqlDataReader dr = cmd.ExecuteReader();

							// If no row comes back, no branch sets a message, so the default
							// 'Username or Code is invalid.' is returned and counted as a failure
							// below.
							if (dr.HasRows)
							{
								while (dr.Read())
								{
									// These Session values are the inputs that TOTPAuthentication,
									// TOTPPasswordValid and HOTPAuthentication read, so they must
									// be set before any of those run. UserID here is the stored
									// value, which the update methods later use in their WHERE
									// clause.
									Session["UserID"] = dr["UserID"].ToString();
									Session["FirstName"] = dr["FirstName"].ToString();
									Session["Surname"] = dr["Surname"].ToString();
									Session["MobileHomePage"] = dr["MobileHomePage"].ToString();
									Session["MobileMaxRecords"] = dr["MobileMaxRecords"].ToString();

									QueryUserAccountPolicySettings(Session["UserID"].ToString());

									// The column is AES-decrypted before
									// Common.ExtractPasswordValue receives it. The result in
									// SecretKey is what every code check below compares against or
									// derives codes from.
									Session["SecretKey"] = Common.ExtractPasswordValue("UserAccounts", "UserID", UserID, "YubiSecretKey", Passwordstate.Crypto.AES_Decrypt(Common.CheckNullByte(dr["YubiSecretKey"])));
									Session["TOTPTimeStep"] = dr["YubiTOTPTimeStep"].ToString();
									Session["TOTPClockDrift"] = dr["YubiTOTPClockDrift"].ToString();
									Session["HOTPUserCounter"] = dr["YubiHOTPUserCounter"].ToString();
									Session["HOTPOTPDigits"] = dr["YubiHOTPOTPDigits"].ToString();
									Session["OTPType"] = dr["YubiType"].ToString();
									Session["UserCultureInfo"] = dr["CultureInfo"].ToString();

									bool OTPValid = false;

									// With an empty key no code can be checked, so the attempt
									// fails without calling any validator.
									if (Convert.ToString(Session["SecretKey"]) == "")
									{
										Session["UserID"] = UserID;
										Session["FirstName"] = "Unknown";
										Session["Surname"] = "Unknown";
										Common.AddAuditing("Login Attempt Failed", "Failed 'YubiKey Password' login attempt for UserID '" + dbUserID + "' from the IP Address '" + ipAddress + "'. The User does not have a Secret Key associated with their account.", 0, 0, 1);
										oJsonResponse.Message = "No Secret Key";
										Common.SendFailedLoginAttemptAlert(UserID, "Mobile Client");
									}
									else
									{
										// OTPType '0' goes to the remote service check, '1' to
										// time-based codes and '2' to counter-based codes. Any
										// other value leaves OTPValid false and takes the failure
										// path.
										if (Convert.ToString(Session["OTPType"]) == "0")
										{
											OTPValid = YubicoOTPAuthentication(SystemSettings.YubicoClientID, SystemSettings.YubicoSecretKey, SystemSettings.YubicoAPIUrl, YubiKeyPassword, dbUserID, ipAddress);
										}
										if (Convert.ToString(Session["OTPType"]) == "1")
										{
											OTPValid = TOTPAuthentication(YubiKeyPassword);
										}
										if (Convert.ToString(Session["OTPType"]) == "2")
										{
											OTPValid = HOTPAuthentication(YubiKeyPassword);
										}

										if (OTPValid)
										{
											// The cookie is non-persistent. It is still removed
											// further down if the session's failure count is
											// already at the lockout limit.
											FormsAuthentication.SetAuthCookie(Session["UserID"].ToString(), false);
											oJsonResponse.Success = true;
											oJsonResponse.Message = "Login Successful";
											oJsonResponse.ReturnFlag = Session["MobileHomePage"].ToString();
											// Add auditing for successful login
											Common.AddAuditing("Login Attempt Succeeded", "Successful 'YubiKey Password' login for UserID '" + Session["UserID"] + "' from the IP Address '" + ipAddress + "'.", 0, 0, 1);

											Session["GoogleTFSecretKey"] = null;
										}
										else
										{
											Session["UserID"] = UserID;
											Session["FirstName"] = "Unknown";
											Session["Surname"] = "Unknown";
											Common.AddAuditing("Login Attempt Failed", "Failed 'YubiKey Password' login attempt for UserID '" + dbUserID + "' from the IP Address '" + ipAddress + "'. The YubiKey Password was incorrect.", 0, 0, 1);
											oJsonResponse.Message = "Incorrect Login Details. Please try again.";
											Common.SendFailedLoginAttemptAlert(UserID, "Mobile Client");
										}
									}
								}
							}
							dr.Dispose();
						}

					}
				}

				// Count the failed login, then check for Brute Force count
				if (!oJsonResponse.Success)
				{
					// Every failure that reaches here adds one to the count, whether from an
					// unknown user, a missing key, a bad code or a missing row. Success leaves the
					// count unchanged.
					Session["LoginFailureCount"] = Convert.ToInt32(Session["LoginFailureCount"]) + 1;
				}

				// The decrypted secret is removed from the session on every path that ends here
				Session.Remove("SecretKey");
				// Success does not reset the count, so a session that has already reached the
				// limit is locked out even with a correct code. With a limit of 3, two failures
				// give 2 and a third gives 3 and the lockout; a correct code after that still
				// finds 3 >= 3.
				if (Convert.ToInt32(Session["LoginFailureCount"]) >= SystemSettings.MobileBrutForceAttempts)
				{
					// A login at the limit takes back the auth cookie it just set
					Response.Cookies.Remove(FormsAuthentication.FormsCookieName);
					oJsonResponse.Success = false;
					oJsonResponse.Message = "Brute Force Lockout.";
					return Json(oJsonResponse);
				}
				else
				{
					return Json(oJsonResponse);
				}
			}
		}

		// Validate a Yubico OTP against the Yubico validation service
		public bool YubicoOTPAuthentication(string ClientID, string APIKey, string YubicoAPIUrl, string MyYubiKeyPassword, string UserID, string UserIPAddress)
		{
			// Returns true only when the code's first 12 characters equal Session SecretKey and
			// the remote reply passes every check below. A non-OK HTTP status also gives false.
			bool ReturnBool = false;
			string ErrorMessage = "";
			bool KeyMatches = false;

			// The first 12 characters of the OTP must match what's stored for the user
			if (Microsoft.VisualBasic.Strings.Left(MyYubiKeyPassword, 12) == Convert.ToString(Session["SecretKey"]))
			{
				// Strings.Left returns the whole string when it is shorter than 12 characters, so
				// a short code only matches a key of exactly the same text.
				KeyMatches = true;
			}
			else
			{
				Common.AddAuditing("Login Attempt Failed", "Failed 'YubiKey Password' login attempt for UserID '" + UserID + "' from the IP Address '" + UserIPAddress + "'. First 12 characters of OTP does not match what's stored for the user.", 0, 0, 1);
			}

			if (KeyMatches)
			{
				// SecurityProtocol is a process-wide ServicePointManager setting, so this
				// assignment also applies to later outgoing connections made by the application.
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

				// A fresh nonce for each request lets the reply check confirm that the reply
				// answers this request.
				string nonce = GenerateNonce();
				// The API key must be Base64 text. Otherwise Convert.FromBase64String throws
				// FormatException, and that exception leaves this method.
				byte[] apiKeyBytes = Convert.FromBase64String(APIKey);
				string queryString = "id=" + ClientID + "&nonce=" + nonce + "&otp=" + MyYubiKeyPassword;
				// The signature covers the query string exactly as sent, including its parameter
				// order. Base64 output can contain '+', '/' and '=', so it is escaped for the URL.
				string signature = Uri.EscapeDataString(DoSignature(queryString, apiKeyBytes));
				string requestURL = YubicoAPIUrl + "?" + queryString + "&h=" + signature;

				HttpClient client = new HttpClient();
				// .Result blocks the request thread until the call completes, and a failed call
				// surfaces as an AggregateException.
				HttpResponseMessage response = client.GetAsync(requestURL).Result;

				if (response.StatusCode == HttpStatusCode.OK)
				{
					string responseText = response.Content.ReadAsStringAsync().Result;

					// The reply is one key=value pair a line. It counts only when its status is OK, it
					// echoes the nonce and code that were sent, and its signature h is the HMAC of the
					// other pairs in key order.
					Dictionary<string, string> reply = new Dictionary<string, string>();
					// Splitting on both CR and LF with empty entries removed handles CRLF line
					// ends without producing blank lines.
					foreach (string line in responseText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
					{
						// The key is the text before the first '=' and the value is everything
						// after it, so Base64 values keep their '=' padding: 'h=abc=' gives key
						// 'h' and value 'abc='. A repeated key keeps its last value.
						reply[line.Split('=')[0]] = line.Substring(line.IndexOf('=') + 1);
					}
					// Example: the pairs b=2, a=1 and h=x give the signed text 'a=1&b=2'. Ordinal
					// sorting keeps this order independent of culture.
					string signedPairs = string.Join("&", reply.Where(p => p.Key != "h").OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
					// Missing keys read as null, so an absent status, nonce, otp or h never equals
					// its expected value.
					string replyValue(string key) => reply.ContainsKey(key) ? reply[key] : null;
					if (replyValue("status") == "OK" && replyValue("nonce") == nonce && replyValue("otp") == MyYubiKeyPassword && replyValue("h") == DoSignature(signedPairs, apiKeyBytes))
					{
						ReturnBool = true;
					}
					else if (responseText.ToLower().Contains("status=bad_signature"))
					{
						// This branch is reached only when the full check failed and the reply
						// text contains status=BAD_SIGNATURE in any letter case.
						ReturnBool = false;
						Common.AddAuditing("Login Attempt Failed", "Failed 'YubiKey Password' login attempt for UserID '" + UserID + "' from the IP Address '" + UserIPAddress + "'. Error = The HMAC signature verification failed.", 0, 0, 1);
					}
					else
					{
						ReturnBool = false;
						// For any other failure, the whole reply text goes into the audit entry.
						ErrorMessage = "Login failed - Error = " + responseText;
						Common.AddAuditing("Login Attempt Failed", "Failed 'YubiKey Password' login attempt for UserID '" + UserID + "' from the IP Address '" + UserIPAddress + "'. Error = " + ErrorMessage, 0, 0, 1);
					}
				}
				else
				{
					// A non-OK HTTP status fails without writing an audit entry.
					ReturnBool = false;
				}

				response.Dispose();
				client.Dispose();
			}

			return ReturnBool;
		}

		/// <summary>
		/// Computes HMAC-SHA1 over the message's ASCII bytes and returns it as Base64. The same
		/// routine signs the request and recomputes the reply signature, so both use the same
		/// encoding.
		/// </summary>
		private static string DoSignature(string message, byte[] key)
		{
			string signature;

			using (HMACSHA1 hmac = new HMACSHA1(key))
			{
				signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(message)));
			}

			return signature;
		}

		private static string GenerateNonce()
		{
			string nonce;

			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				// The 17 random bytes become 34 lowercase hex characters: BitConverter writes two
				// hex digits per byte with dashes between them, and the dashes are stripped.
				byte[] nonceBytes = new byte[17];
				rng.GetBytes(nonceBytes);
				nonce = BitConverter.ToString(nonceBytes).Replace("-", "").ToLower();
			}

			return nonce;
		}

		/// <summary>
		/// Drift is counted in minutes, and each candidate is multiplied by 60 before
		/// TOTPPasswordValid shifts the clock by that many seconds. With a stored drift of 2 and a
		/// maximum of 3, drifts 2 to 5 are tried, 120 to 300 seconds ahead. A maximum below zero
		/// runs no iteration and returns false.
		/// </summary>
		public bool TOTPAuthentication(string OneTimePassword)
		{
			bool ReturnBool = false;
			int MaxClockDrift = SystemSettings.TOTPMaxClockDrift;
			int UserClockDrift = Convert.ToInt32(Session["TOTPClockDrift"]);
			int TimeStep = Convert.ToInt32(Session["TOTPTimeStep"]);

			for (int drift = UserClockDrift; drift <= MaxClockDrift + UserClockDrift; drift++)
			{
				if (TOTPPasswordValid(OneTimePassword, TimeStep, drift * 60))
				{
					// Store the new clock drift for the user if it has moved
					if (!(drift == UserClockDrift || drift == UserClockDrift + 1))
					{
						UpdateUsersTOTPClockDrift(Convert.ToString(Session["UserID"]), drift.ToString());
					}
					ReturnBool = true;
					break;
				}
			}

			return ReturnBool;
		}

		/// <summary>
		/// ClockDrift is in seconds, and codes are always 6 digits here regardless of
		/// HOTPOTPDigits. The adjusted time is probed at offsets from -60 to +60 seconds in
		/// 15-second steps, nine tries, stopping at the first valid one.
		/// </summary>
		public bool TOTPPasswordValid(string OneTimePassword, int TimeStep, int ClockDrift)
		{
			string secretKey = Convert.ToString(Session["SecretKey"]);
			bool isValid = false;

			OathNet.Key key = new OathNet.Key(secretKey);
			int otpDigits = 6;
			OathNet.TimeBasedOtpGenerator generator = new OathNet.TimeBasedOtpGenerator(key, otpDigits);
			int window = 60;

			// The current time is converted to UTC before it is shifted, so codes are checked
			// against UTC.
			DateTime currentTime = Common.GetCurrentDateTime();
			currentTime = currentTime.ToUniversalTime();
			DateTime adjustedTime = currentTime.AddSeconds(ClockDrift);
			TimeSpan timeStepSpan = TimeSpan.FromSeconds(TimeStep);

			for (int offset = -window; offset <= window; offset += 15)
			{
				isValid = generator.ValidateOtp(OneTimePassword, adjustedTime.AddSeconds(offset), timeStepSpan, TimeStep);
				if (isValid)
				{
					break;
				}
			}

			return isValid;
		}

		/// <summary>
		/// Accepts the code if it matches any counter from the stored counter through the counter
		/// plus the look-ahead window. With a counter of 10 and a window of 5, codes for counters
		/// 10 to 15 are generated, six in all.
		/// </summary>
		public bool HOTPAuthentication(string OneTimePassword)
		{
			bool ReturnBool = false;
			string secretKey = Convert.ToString(Session["SecretKey"]);
			string generatedOTP = "";

			OathNet.Key key = new OathNet.Key(secretKey);
			int otpDigits = Convert.ToInt32(Session["HOTPOTPDigits"]);
			int lookAheadWindow = SystemSettings.HOTPLookAheadWindowSize;
			int userCounter = Convert.ToInt32(Session["HOTPUserCounter"]);

			for (int counter = userCounter; counter <= lookAheadWindow + userCounter; counter++)
			{
				generatedOTP = new OathNet.CounterBasedOtpGenerator(key, otpDigits).GenerateOtp(counter);
				if (OneTimePassword == generatedOTP)
				{
					ReturnBool = true;
					// The stored counter becomes the one after the counter that matched, so the
					// same code can't be used again.
					UpdateUsersHOTPCounter(Convert.ToString(Session["UserID"]), (counter + 1).ToString());
					break;
				}
			}

			return ReturnBool;
		}

		/// <summary>
		/// OleDb uses positional '?' markers, so parameters must be added in the order they appear
		/// in the SQL: drift first, then UserID. The names passed to AddWithValue do not bind. The
		/// provider name is put in front of the configured connection string.
		/// </summary>
		public void UpdateUsersTOTPClockDrift(string UserID, string TOTPClockDrift)
		{
			string SQL = "";

			OleDbConnection con = new OleDbConnection("Provider=SQLNCLI11;" + ConfigurationManager.ConnectionStrings["PasswordstateConnectionString"].ConnectionString);
			SQL = "UPDATE [UserAccounts] SET YubiTOTPClockDrift = ? WHERE (UserID = ?)";
			OleDbCommand cmd = new OleDbCommand(SQL, con);
			cmd.Parameters.AddWithValue("TOTPClockDrift", TOTPClockDrift);
			cmd.Parameters.AddWithValue("UserID", UserID);

			con.Open();
			cmd.ExecuteNonQuery();
			con.Close();
			cmd.Dispose();
			con.Dispose();
		}

		/// <summary>
		/// Binds positionally like UpdateUsersTOTPClockDrift: the counter first, then UserID. The
		/// value is written as given, and HOTPAuthentication passes the matched counter plus one.
		/// </summary>
		public void UpdateUsersHOTPCounter(string UserID, string HOTPUserCounter)
		{
			string SQL = "";

			OleDbConnection con = new OleDbConnection("Provider=SQLNCLI11;" + ConfigurationManager.ConnectionStrings["PasswordstateConnectionString"].ConnectionString);
			SQL = "UPDATE [UserAccounts] SET YubiHOTPUserCounter = ? WHERE (UserID = ?)";
			OleDbCommand cmd = new OleDbCommand(SQL, con);
			cmd.Parameters.AddWithValue("HOTPUserCounter", HOTPUserCounter);
			cmd.Parameters.AddWithValue("UserID", UserID);

			con.Open();
			cmd.ExecuteNonQuery();
			con.Close();
			cmd.Dispose();
			con.Dispose();
		}

		// POST: Account/LoginRADIUS
		[HttpPost]
		public ActionResult LoginRADIUS(string UserName, string Password)
		{
			// Follows LoginYubikey's structure: the same maintenance check, blank-field counting,
			// failure counting and lockout. The password is checked by the RADIUS server instead
			// of a one-time code.
			JsonResponse oJsonResponse = new JsonResponse();
			oJsonResponse.Success = false;
			oJsonResponse.Message = "Username or Password is invalid.";
			oJsonResponse.ReturnFlag = "";
			string ipAddress = "";
			string SQL = "";

			// First we need top check if the system is in Maintenance Mode, in which case we will stop the request
			if (SystemSettings.MaintenanceModeUserID != "")
			{
				// The System is in Maintenance Mode - Stop the login process and Notify
				JsonResponse oJsonResponse2 = new JsonResponse();
				oJsonResponse2.Success = false;
				oJsonResponse2.Message = "Maintenance Mode Enabled";
				oJsonResponse2.ReturnFlag = "";

				return Json(oJsonResponse2);
			}
			else
			{

				// A quick check to ensure we have values for UserID and the Password
				if (UserName == "")
				{
					Session["LoginFailureCount"] = Convert.ToInt32(Session["LoginFailureCount"]) + 1;
					oJsonResponse.Success = false;
					oJsonResponse.Message = "Username cannot be blank.";

					// Check for Brute Force attempts
					if (Convert.ToInt32(Session["LoginFailureCount"]) >= SystemSettings.MobileBrutForceAttempts)
					{
						oJsonResponse.Success = false;
						oJsonResponse.Message = "Brute Force Lockout.";
						return Json(oJsonResponse);
					}
					else
					{
						return Json(oJsonResponse);
					}
				}
				else if (Password == "")
				{
					Session["LoginFailureCount"] = Convert.ToInt32(Session["LoginFailureCount"]) + 1;
					oJsonResponse.Success = false;
					oJsonResponse.Message = "Password cannot be blank.";
					
					// Check for Brute Force attempts
					if (Convert.ToInt32(Session["LoginFailureCount"]) >= SystemSettings.MobileBrutForceAttempts)
					{
						oJsonResponse.Success = false;
						oJsonResponse.Message = "Brute Force Lockout.";
						return Json(oJsonResponse);
					}
					else
					{
						return Json(oJsonResponse);
					}
				}
				else
				{
					// Retrieve IP Address of HTTP Request
					ipAddress = Common.GetIPAddress();

					// QueryUsersRADIUSName maps the RADIUS username to an account UserID, and an
					// empty result is treated as no matching account.
					string UserID = QueryUsersRADIUSName(UserName);

					if (UserID == "")
					{
						Session["UserID"] = UserName;
						Session["FirstName"] = "Unknown";
						Session["Surname"] = "Unknown";
						Common.AddAuditing("Login Attempt Failed", "Failed 'RADIUS Authenticator' login attempt for RADIUS Username '" + UserName + "' from the IP Address '" + ipAddress + "'. The RADIUS Username is not currently recorded in the database.", 0, 0, 1);
						oJsonResponse.Message = "Incorrect Login Details. Please try again.";
						
						Common.SendFailedLoginAttemptAlert(UserName, "Mobile Client");
					}
					else
					{
						using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["PasswordstateConnectionString"].ConnectionString))
						{
							con.Open();

							SQL += "SELECT UserID, FirstName, Surname, MobileHomePage, MobileMaxRecords ";
							SQL += "FROM [UserAccounts] ";
							SQL += "WHERE UserID = @UserID ";
							SqlCommand cmd = new SqlCommand(SQL, con);
							cmd.Parameters.AddWithValue("@UserID", UserID);

							SqlDataReader dr = cmd.ExecuteReader();

							// As in LoginYubikey, a missing row leaves the default message and is
							// counted as a failure below.
							if (dr.HasRows)
							{
								while (dr.Read())
								{
									Session["UserID"] = dr["UserID"].ToString();
									Session["FirstName"] = dr["FirstName"].ToString();
									Session["Surname"] = dr["Surname"].ToString();
									Session["MobileHomePage"] = dr["MobileHomePage"].ToString();
									Session["MobileMaxRecords"] = dr["MobileMaxRecords"].ToString();

									// QueryRADIUSSessionVariables must run before
									// AuthenticateRADIUS. That method reads the server settings
									// from Session and throws NullReferenceException if the
									// address, port, secret, TTL or retry values are missing.
									QueryUserAccountPolicySettings(Session["UserID"].ToString());
									QueryRADIUSSessionVariables();

									if (AuthenticateRADIUS(UserName, Password))
									{
										FormsAuthentication.SetAuthCookie(Session["UserID"].ToString(), false);
										oJsonResponse.Success = true;
										oJsonResponse.Message = "Login Successful";
										oJsonResponse.ReturnFlag = Session["MobileHomePage"].ToString();
										// Add auditing for successful login
										Common.AddAuditing("Login Attempt Succeeded", "Successful 'RADIUS Authenticator' login for UserID '" + Session["UserID"] + "' from the IP Address '" + ipAddress + "'.", 0, 0, 1);
									}
									else
									{
										// Set some session variables here just in case the user account is locked-out, in which case our session variables would be empty
										Session["UserID"] = UserName;
										Session["FirstName"] = "Unknown";
										Session["Surname"] = "Unknown";
										Common.AddAuditing("Login Attempt Failed", "Failed 'RADIUS Authenticator' login attempt for UserID '" + UserID + "' from the IP Address '" + ipAddress + "'. The RADIUS password was incorrect.", 0, 0, 1);
										oJsonResponse.Message = "Incorrect Login Details. Please try again.";
										Common.SendFailedLoginAttemptAlert(UserName, "Mobile Client");
									}
								}
							}
							dr.Dispose();
						}
					}
				}

				// Count the failed login, then check for Brute Force attempts
				if (!oJsonResponse.Success)
				{
					// Success leaves the count unchanged, and every other outcome that reaches
					// here adds one.
					Session["LoginFailureCount"] = Convert.ToInt32(Session["LoginFailureCount"]) + 1;
				}

				if (Convert.ToInt32(Session["LoginFailureCount"]) >= SystemSettings.MobileBrutForceAttempts)
				{
					// A login at the limit takes back the auth cookie it just set
					Response.Cookies.Remove(FormsAuthentication.FormsCookieName);
					oJsonResponse.Success = false;
					oJsonResponse.Message = "Brute Force Lockout.";
					return Json(oJsonResponse);
				}
				else
				{
					return Json(oJsonResponse);
				}
			}
		}

		// GET: Authenticate Using RADIUS
		public bool AuthenticateRADIUS(string UserName, string Password)
		{
			bool ReturnBool = false;
			
			// All settings here come from Session, filled by QueryRADIUSSessionVariables. First
			// below throws InvalidOperationException if the host has no IPv4 address.
			string secret = Session["RADIUSSecret"].ToString();
			// The NAS-IP-Address is the host's first IPv4 address
			string myIP = Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToString();

			string ServerAddress = Session["RADIUSServerIP"].ToString();
			string ServerPort = Session["RADIUSServerPort"].ToString();
			// Stored timeouts are in seconds and are converted to milliseconds, so 5 becomes 5000.
			// A missing value converts to 0.
			int SendTimeout = Convert.ToInt32(Session["RADIUSSendTimeout"]) * 1000;
			int ReceiveTimeout = Convert.ToInt32(Session["RADIUSReceiveTimeout"]) * 1000;
			string TTL = Session["RADIUSTTL"].ToString();
			string Retries = Session["RADIUSRetries"].ToString();

			// Convert.ToUInt16 throws OverflowException for ports outside 0 to 65535, and
			// Convert.ToInt16 does the same for TTLs outside -32768 to 32767.
			Ais.Net.Radius.Client client = new Ais.Net.Radius.Client(ServerAddress, Convert.ToUInt16(ServerPort), secret) { SendTimeout = SendTimeout, ReceiveTimeout = ReceiveTimeout, Ttl = Convert.ToInt16(TTL) };
			Ais.Net.Radius.AccessRequest packet = new Ais.Net.Radius.AccessRequest(myIP, Attributes.ServiceType.LoginFramedUser, UserName, Password, client);

			// Only an AccessAccept packet type counts as success; any other reply type gives
			// false.
			Ais.Net.Radius.Response response = client.Send(packet, true, Convert.ToInt32(Retries));

			if (response.Packet.PacketType == PacketType.AccessAccept)
			{
				ReturnBool = true;
			}

			// The decrypted secret and the other settings are cleared from Session once a reply
			// arrives, so each attempt must load them again.
			RemoveSessionVariables();

			return ReturnBool;
		}

		/// <summary>
		/// Removes the seven keys that QueryRADIUSSessionVariables sets; the two lists must stay in
		/// step when a setting is added.
		/// </summary>
		public void RemoveSessionVariables()
		{
			Session.Remove("RADIUSServerIP");
			Session.Remove("RADIUSServerPort");
			Session.Remove("RADIUSSecret");
			Session.Remove("RADIUSRetries");
			Session.Remove("RADIUSSendTimeout");
			Session.Remove("RADIUSReceiveTimeout");
			Session.Remove("RADIUSTTL");
		}

		/// <summary>
		/// The query has no WHERE clause, so if SystemSettings holds more than one row the last row
		/// read wins. The secret is decrypted before it is stored in Session.
		/// </summary>
		public void QueryRADIUSSessionVariables()
		{
			string SQL = "";

			using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["PasswordstateConnectionString"].ConnectionString))
			{
				con.Open();

				SQL = "SELECT RADIUSServerIP, RADIUSServerPort, RADIUSSecret, RADIUSRetries, RADIUSSendTimeout, RADIUSReceiveTimeout, RADIUSTTL ";
				SQL += "FROM [SystemSettings]";
				SqlCommand cmd = new SqlCommand(SQL, con);

				SqlDataReader dr = cmd.ExecuteReader();

				if (dr.HasRows)
				{
					while (dr.Read())
					{
						Session["RADIUSServerIP"] = dr["RADIUSServerIP"].ToString();
						Session["RADIUSServerPort"] = dr["RADIUSServerPort"].ToString();
						Session["RADIUSSecret"] = Passwordstate.Crypto.AES_Decrypt(Common.CheckNullByte(dr["RADIUSSecret"]));
						Session["RADIUSRetries"] = dr["RADIUSRetries"].ToString();
						Session["RADIUSSendTimeout"] = dr["RADIUSSendTimeout"].ToString();
						Session["RADIUSReceiveTimeout"] = dr["RADIUSReceiveTimeout"].ToString();
						Session["RADIUSTTL"] = dr["RADIUSTTL"].ToString();
					}
				}
				dr.Dispose();
				cmd.Dispose();
			}
		}

		/// <summary>
		/// Reads and sets no session values. Returns MobileSAMLLogoutURL only when
		/// MobileAuthenticationOption is '20' and the URL is non-empty, and otherwise an empty
		/// string. With several rows, the last matching row wins.
		/// </summary>
		public string QuerySAMLSessionVariables()
		{
			string SQL = "";
			string redirectURL = "";

			using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["PasswordstateConnectionString"].ConnectionString))
			{
				con.Open();

				SQL = "SELECT MobileAuthenticationOption, MobileSAMLLogoutURL ";
				SQL += "FROM [SystemSettings]";
				SqlCommand cmd = new SqlCommand(SQL, con);

				// Enter the executed values into the datareader
				SqlDataReader dr = cmd.ExecuteReader();

				// Start reading from the first record that meets teh criteria specified above
				if (dr.HasRows)
				{
					while (dr.Read())
					{
						if (dr["MobileAuthenticationOption"].ToString() == "20" && dr["MobileSAMLLogoutURL"].ToString() != "")
						{
							redirectURL = dr["MobileSAMLLogoutURL"].ToString();
						}
					}
				}
				dr.Dispose();
				cmd.Dispose();
			}

			return redirectURL;
		}
	}
}
