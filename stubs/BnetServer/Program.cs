// Stand-in for a Battle.net server, to try and test QuasaBex: the Warcraft III logon and the chat channels,
// many clients in one process, on 127.0.0.1 only. Start: BnetServer.exe <port> <name:password> ...
// Any version and CD-key is accepted; the password proof is checked with the BNCSutil stand-in.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections;
using BNCSutil;

namespace BnetServer
{
	class Connection
	{
		public Stream Stream;
		public string Account, Name, Channel = "";
		public byte[] ClientKey, Salt = new byte[32], ServerKey = new byte[32];
		public bool LoggedOn;
	}

	static class Program
	{
		static Hashtable _accounts = new Hashtable();
		static ArrayList _online = new ArrayList();
		static Random _random = new Random();

		static void Main(string[] args)
		{
			for (int i = 1; i < args.Length; i++) _accounts[args[i].Split(':')[0].ToUpper()] = args[i].Split(':')[1];
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			Console.WriteLine("Battle.net stand-in listening on 127.0.0.1:" + args[0]);
			while (true)
			{
				Thread thread = new Thread(Serve);
				thread.IsBackground = true;
				thread.Start(listener.AcceptTcpClient().GetStream());
			}
		}

		static void Serve(object stream)
		{
			Connection me = new Connection();
			me.Stream = (Stream)stream;
			BinaryReader reader = new BinaryReader(me.Stream);
			try
			{
				// The first byte, which picks the protocol on a real Battle.net server, is read
				// and ignored here.
				reader.ReadByte();
				while (reader.ReadByte() == 0xFF)
				{
					byte id = reader.ReadByte();
					BinaryReader packet = new BinaryReader(new MemoryStream(reader.ReadBytes(reader.ReadUInt16() - 4)));
					lock (_online) Handle(me, id, packet);
				}
			}
			catch {}
			lock (_online) { Leave(me); _online.Remove(me); }
			me.Stream.Close();
		}

		static void Handle(Connection me, byte id, BinaryReader packet)
		{
			switch (id)
			{
				case 0x50:
					Send(me, 0x25, _random.Next());
					Send(me, 0x50, 2, _random.Next(), 0, 0, 0, "ver-IX86-" + _random.Next(8) + ".mpq",
						"A=" + _random.Next() + " B=" + _random.Next() + " C=" + _random.Next() + " 4 A=A^S B=B-C C=C+A A=A^B", new byte[128]);
					break;
				case 0x51:
					Send(me, 0x51, 0, "");
					break;
				case 0x53:
					me.ClientKey = packet.ReadBytes(32);
					me.Account = ReadString(packet);
					if (!_accounts.ContainsKey(me.Account.ToUpper())) { Send(me, 0x53, 1, new byte[64]); break; }
					_random.NextBytes(me.Salt);
					// Salt and server key are plain random bytes here, not derived from a stored
					// password verifier as on Battle.net.
					_random.NextBytes(me.ServerKey);
					Send(me, 0x53, 0, me.Salt, me.ServerKey);
					break;
				case 0x54:
					byte[] proof = new NLS(me.Account, (string)_accounts[me.Account.ToUpper()]).PasswordProof(me.ClientKey, me.Salt, me.ServerKey);
					me.LoggedOn = Convert.ToBase64String(proof) == Convert.ToBase64String(packet.ReadBytes(20));
					// The server proof is all zeros here, where Battle.net sends a proof of its
					// own.
					Send(me, 0x54, me.LoggedOn ? 0 : 2, new byte[20], "");
					break;
				case 0x0A:
					if (!me.LoggedOn) break;
					me.Name = me.Account;
					_online.Add(me);
					Send(me, 0x0A, me.Name, "", me.Account);
					break;
				case 0x0C:
					packet.ReadUInt32();
					Leave(me);
					me.Channel = ReadString(packet);
					Event(me, 0x07, me, me.Channel);
					foreach (Connection other in InChannel(me))
					{
						Event(me, 0x01, other, "");
						if (other != me) Event(other, 0x02, me, "");
					}
					break;
				case 0x0E:
					Command(me, ReadString(packet));
					break;
			}
		}

		static void Command(Connection me, string text)
		{
			string[] words = text.Split(new char[] { ' ' }, 3);
			Connection target = (words.Length > 1 ? Find(words[1]) : null);
			switch (text.StartsWith("/") ? words[0].ToLower() : "")
			{
				case "":
					foreach (Connection other in InChannel(me)) if (other != me) Event(other, 0x05, me, text);
					break;
				case "/me":
				case "/emote":
					foreach (Connection other in InChannel(me)) Event(other, 0x17, me, text.Substring(words[0].Length).Trim());
					break;
				case "/w":
				case "/whisper":
					if (target == null || words.Length < 3) { Event(me, 0x13, me, "That user is not logged on."); break; }
					Event(target, 0x04, me, words[2]);
					Event(me, 0x0A, target, words[2]);
					break;
				case "/where":
				case "/whereis":
					if (target == null) Event(me, 0x13, me, "That user is not logged on.");
					else Event(me, 0x12, me, target.Name + " is using Warcraft III in the channel " + target.Channel + ".");
					break;
				default:
					Event(me, 0x13, me, "That is not a valid command.");
					break;
			}
		}

		static ArrayList InChannel(Connection me)
		{
			ArrayList users = new ArrayList();
			foreach (Connection other in _online) if (other.Channel == me.Channel) users.Add(other);
			return users;
		}

		static Connection Find(string name)
		{
			foreach (Connection other in _online) if (string.Compare(other.Name, name, true) == 0) return other;
			return null;
		}

		static void Leave(Connection me)
		{
			if (me.Channel == "") return;
			foreach (Connection other in InChannel(me)) if (other != me) Event(other, 0x03, me, "");
			me.Channel = "";
		}

		static void Event(Connection to, int id, Connection who, string text)
		{
			Send(to, 0x0F, id, 0, 0, 0, 0, 0, who.Name, text);
		}

		static void Send(Connection to, byte id, params object[] fields)
		{
			MemoryStream data = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(data);
			writer.Write(new byte[] { 0xFF, id, 0, 0 });
			foreach (object field in fields)
			{
				if (field is string) writer.Write(Encoding.UTF8.GetBytes((string)field + "\0"));
				else if (field is byte[]) writer.Write((byte[])field);
				else writer.Write((int)field);
			}
			writer.Seek(2, SeekOrigin.Begin);
			writer.Write((ushort)data.Length);
			try { to.Stream.Write(data.ToArray(), 0, (int)data.Length); }
			catch {}
		}

		static string ReadString(BinaryReader packet)
		{
			MemoryStream text = new MemoryStream();
			for (byte b = packet.ReadByte(); b != 0; b = packet.ReadByte()) text.WriteByte(b);
			return Encoding.UTF8.GetString(text.ToArray());
		}
	}
}
