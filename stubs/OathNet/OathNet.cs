// Stand-in for the OathNet library (no registry serves it): only the members that
// AccountController calls. The OTP arithmetic is handed on to the Otp.NET package.
using System;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using OtpNet;

namespace OathNet
{
	// An OATH secret given as hex, as a YubiKey's OATH slot is programmed
	public class Key
	{
		public byte[] KeyData { get; private set; }

		public Key(string hexKey)
		{
			KeyData = SoapHexBinary.Parse(hexKey).Value;
		}
	}

	public class TimeBasedOtpGenerator
	{
		private readonly Key key;
		private readonly int digits;

		public TimeBasedOtpGenerator(Key key, int digits)
		{
			this.key = key;
			this.digits = digits;
		}

		// True when otp is the code of the time step that holds time (UTC)
		public bool ValidateOtp(string otp, DateTime time, TimeSpan timeStep, int timeStepSeconds)
		{
			return new Totp(key.KeyData, timeStepSeconds, OtpHashMode.Sha1, digits).ComputeTotp(time) == otp;
		}
	}

	public class CounterBasedOtpGenerator
	{
		private readonly Hotp hotp;

		public CounterBasedOtpGenerator(Key key, int digits)
		{
			hotp = new Hotp(key.KeyData, OtpHashMode.Sha1, digits);
		}

		public string GenerateOtp(int counter)
		{
			return hotp.ComputeHOTP(counter);
		}
	}
}
