// Stand-in for the Ais.Net.Radius library (no registry serves it): only the members that
// AccountController calls, as an RFC 2865 client sending Access-Requests over UDP.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Ais.Net.Radius
{
	public enum PacketType : byte { AccessRequest = 1, AccessAccept = 2, AccessReject = 3, AccessChallenge = 11 }

	public static class Attributes
	{
		public enum ServiceType { LoginFramedUser = 1 }
	}

	public class Packet
	{
		public PacketType PacketType { get; protected set; }
		public byte Identifier { get; protected set; }
		public byte[] Authenticator { get; protected set; }
		public byte[] Data { get; protected set; }

		public Packet(byte[] data)
		{
			Data = data;
			PacketType = (PacketType)data[0];
			Identifier = data[1];
			Authenticator = data.Skip(4).Take(16).ToArray();
		}

		protected Packet() { }

		internal static byte[] MD5Of(params byte[][] parts)
		{
			using (MD5 md5 = MD5.Create())
			{
				return md5.ComputeHash(parts.SelectMany(p => p).ToArray());
			}
		}
	}

	public class AccessRequest : Packet
	{
		private static readonly Random random = new Random();

		public AccessRequest(string nasIPAddress, Attributes.ServiceType serviceType, string userName, string password, Client client)
		{
			PacketType = PacketType.AccessRequest;
			Authenticator = new byte[16];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) { rng.GetBytes(Authenticator); }
			lock (random) { Identifier = (byte)random.Next(256); }

			// User-Password: padded to 16-byte blocks, each XORed with MD5(secret + previous block)
			byte[] secret = Encoding.UTF8.GetBytes(client.Secret);
			byte[] hidden = Encoding.UTF8.GetBytes(password);
			Array.Resize(ref hidden, Math.Max(16, (hidden.Length + 15) / 16 * 16));
			byte[] previous = Authenticator;
			for (int block = 0; block < hidden.Length; block += 16)
			{
				byte[] mask = MD5Of(secret, previous);
				for (int i = 0; i < 16; i++) { hidden[block + i] ^= mask[i]; }
				previous = hidden.Skip(block).Take(16).ToArray();
			}

			byte[] serviceTypeBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)serviceType));
			List<byte> packet = new List<byte> { (byte)PacketType, Identifier, 0, 0 };
			packet.AddRange(Authenticator);
			AddAttribute(packet, 1, Encoding.UTF8.GetBytes(userName));
			AddAttribute(packet, 2, hidden);
			AddAttribute(packet, 4, IPAddress.Parse(nasIPAddress).GetAddressBytes());
			AddAttribute(packet, 6, serviceTypeBytes);
			packet[2] = (byte)(packet.Count >> 8);
			packet[3] = (byte)packet.Count;
			Data = packet.ToArray();
		}

		private static void AddAttribute(List<byte> packet, byte type, byte[] value)
		{
			packet.Add(type);
			packet.Add((byte)(value.Length + 2));
			packet.AddRange(value);
		}
	}

	public class Response
	{
		public Packet Packet { get; private set; }

		public Response(Packet packet)
		{
			Packet = packet;
		}
	}

	public class Client
	{
		private readonly string server;
		private readonly ushort port;

		public string Secret { get; private set; }
		public int SendTimeout { get; set; }
		public int ReceiveTimeout { get; set; }
		public short Ttl { get; set; }

		public Client(string server, ushort port, string secret)
		{
			this.server = server;
			this.port = port;
			Secret = secret;
		}

		// Sends the packet, and resends it up to retries times while no valid reply comes back
		public Response Send(Packet packet, bool waitForResponse, int retries)
		{
			using (UdpClient udp = new UdpClient())
			{
				udp.Client.SendTimeout = SendTimeout;
				udp.Client.ReceiveTimeout = ReceiveTimeout;
				udp.Ttl = Ttl;
				udp.Connect(server, port);

				for (int attempt = 0; attempt <= retries; attempt++)
				{
					udp.Send(packet.Data, packet.Data.Length);
					if (!waitForResponse)
					{
						return null;
					}

					try
					{
						while (true)
						{
							IPEndPoint from = null;
							byte[] reply = udp.Receive(ref from);
							if (IsReplyTo(packet, reply))
							{
								return new Response(new Packet(reply));
							}
						}
					}
					catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
					{
					}
				}
			}

			throw new TimeoutException("No valid reply from the RADIUS server " + server + ":" + port);
		}

		// The reply must carry the request's identifier and the Response Authenticator
		// MD5(Code + Identifier + Length + Request Authenticator + Attributes + Secret)
		private bool IsReplyTo(Packet request, byte[] reply)
		{
			int length = reply.Length < 20 ? 0 : reply[2] << 8 | reply[3];
			if (length < 20 || length > reply.Length || reply[1] != request.Identifier)
			{
				return false;
			}

			byte[] expected = Packet.MD5Of(reply.Take(4).ToArray(), request.Authenticator, reply.Skip(20).Take(length - 20).ToArray(), Encoding.UTF8.GetBytes(Secret));
			return expected.SequenceEqual(reply.Skip(4).Take(16));
		}
	}
}
