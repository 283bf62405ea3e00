/*
 * Runs one Battle.net chat connection. It loads the settings, logs on through a chain of packets,
 * keeps the channel's user and last-seen lists, and shows chat in the form while relaying it to
 * the IRC client. ReceiveData collects stream bytes and cuts them into frames using the 16-bit
 * length in bytes 2–3, then hands each frame to Parse. Parse answers by packet id: 0x50, 0x51,
 * 0x53, 0x54, 0x0A, then a 0x0C channel join, each sent only after the server's previous reply
 * succeeds. SetIRCClient must be called before any chat or disconnect event arrives, because those
 * paths use _socketIRC without a null check.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Collections;
using BNCSutil;

namespace QuasaBex
{
	public class ClientBNET : Client
	{
		string _username;
		string _password;
		/// <summary>
		/// First CD key. LoadSettings requires it to be set.
		/// </summary>
		string _key_roc;
		/// <summary>
		/// Optional second key. When set, it adds a second key entry to the 0x51 packet and changes
		/// the product value that EventOnConnect sends in 0x50.
		/// </summary>
		string _key_tft;
		/// <summary>
		/// Resolved against the application folder by LoadSettings. It must hold the three files
		/// hashed in EventOnAuthInfo, or logon stops with 0x50-4 or 0x50-5.
		/// </summary>
		string _game_folder;
		/// <summary>
		/// Starts empty and is replaced on each whisper received.
		/// </summary>
		string _last_whisperer = "";
		/// <summary>
		/// Picked in EventOnAuthInfo and mixed into each CD-key hash. The server's 0x51 answer
		/// depends on the same value.
		/// </summary>
		uint _client_token;
		/// <summary>
		/// Created only when 0x51 succeeds. The 0x53 handler relies on it, so it assumes the server
		/// answers in logon order.
		/// </summary>
		NLS _nls;
		/// <summary>
		/// Holds the bytes of a frame not yet complete between ReceiveData calls. EventOnConnect
		/// resets it.
		/// </summary>
		MemoryStream _received = new MemoryStream();

		ClientIRC _socketIRC;

		/// <summary>
		/// Names in the current channel, in order of arrival. AddUser prevents duplicates. The list
		/// is cleared on a channel change and on disconnect.
		/// </summary>
		ArrayList _users = new ArrayList();
		/// <summary>
		/// Most recent first, with at most 10 names. Seen maintains it.
		/// </summary>
		ArrayList _last_seen = new ArrayList();

		public ClientBNET(Form1 form, string version) : base(form, version)
		{
		}

		public void SetIRCClient(ClientIRC irc) { _socketIRC = irc; }

		public string GetUsername() { return _username; }
		public string GetLastWhisperer() { return _last_whisperer; }
		/// <summary>
		/// Most recent first. If Other spoke after QuasaBex was listed, this gives "Other,
		/// QuasaBex".
		/// </summary>
		public string GetLastSeenString() { return string.Join(", ", (string[])_last_seen.ToArray(typeof(string))); }

		public string[] GetUsersListBNET()
		{
			// Until the channel-join event sets _ready, callers get no names, even if some are
			// buffered.
			if (!IsReady()) return new string[0];
			return (string[])_users.ToArray(typeof(string));
		}

		public void PrintError(string error)
		{
			AppendTextBNET(error, Color.Red);
		}

		public override bool LoadSettings()
		{
			// A blank port setting is skipped, so _port keeps its earlier value. Text that is not
			// numeric makes Convert.ToInt32 throw.
			_hostname = IniFile.IniReadValue("BNET", "server");
			string port_str = IniFile.IniReadValue("BNET", "port");
			if (port_str != "") _port = System.Convert.ToInt32(port_str);
			_username = IniFile.IniReadValue("BNET", "username");
			_password = IniFile.IniReadValue("BNET", "password");
			_channel = IniFile.IniReadValue("BNET", "channel");
			_key_roc = IniFile.IniReadValue("BNET", "cdkey_roc");
			_key_tft = IniFile.IniReadValue("BNET", "cdkey_tft");
			// An absolute game_folder replaces the base directory in Path.Combine. An empty one
			// leaves just the base directory.
			_game_folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, IniFile.IniReadValue("BNET", "game_folder"));

			// Only the exact value "1" turns these flags on.
			_notifications = (IniFile.IniReadValue("QuasaBex", "notificationsBNETtoIRC") == "1");
			_broadcast_enabled = (IniFile.IniReadValue("QuasaBex", "BNETtoIRC") == "1");

			// The second key and the game folder are not required here. Their absence only shows
			// up during logon.
			if (_hostname != "" && _port > 0 && _username != "" && _password != "" && _channel != "" && _key_roc != "") return true;
			else { AppendTextBNET("Fill Battle.net settings before connecting", Color.Red); return false; }
		}

		public override void ReceiveData()
		{
			try
			{
				byte[] bytes = new byte[4096];
				// Appends whatever this read returned to the carry-over bytes, so a frame split
				// across reads is joined before parsing.
				_received.Write(bytes, 0, _ns.Read(bytes, 0, bytes.Length));
				byte[] data = _received.ToArray();
				int start = 0;
				// A frame is taken only when its 4-byte header is present and the buffer holds its
				// full declared length. Example: 10 bytes holding a 6-byte frame and then the
				// first 4 bytes of an 8-byte frame. The first frame is parsed and start becomes 6.
				// The 4 remaining bytes are less than 8, so the loop stops and they are kept.
				while (data.Length - start >= 4 && data.Length - start >= BitConverter.ToUInt16(data, start + 2))
				{
					int length = BitConverter.ToUInt16(data, start + 2);
					// Byte 1 is the packet id. The reader sees only the body, after the header.
					Parse(data[start + 1], new BinaryReader(new MemoryStream(data, start + 4, length - 4)));
					start += length;
				}
				// Copies the unparsed tail into a fresh stream so the next read appends after it.
				_received = new MemoryStream();
				_received.Write(data, start, data.Length - start);
			}
			catch (Exception e)
			{
				// An ExceptionBNET thrown during logon skips the generic message. Any exception,
				// including reading past a frame's end, ends the session with Disconnect(false).
				if (!(e is ExceptionBNET)) PrintError("Error while receiving Battle.net data");
				Disconnect(false);
			}
		}

		public override void SendData(string data)
		{
			SendPacket(0x0E, data);
		}

		public void SendDataSelf(string data)
		{
			// Empty text, or text sent while not connected, is dropped silently.
			if (data.Length == 0 || !isConnected()) return;
			SendData(data);
			// Lines starting with '/' go to the server but are not echoed as the user's own chat.
			if (data[0] != '/') AppendTextBNET("<" + _username + "> " + data, Color.Black);
		}

		void SendPacket(byte id, params object[] fields)
		{
			MemoryStream packet = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(packet);
			// Two length bytes are placeholders, filled below once the whole packet size is known.
			writer.Write(new byte[] { 0xFF, id, 0, 0 });
			foreach (object field in fields)
			{
				// Strings pass through convertAccents, are encoded with code page 28591, and are
				// NUL-terminated. Byte arrays are written raw. Any other value is written as a
				// 4-byte little-endian uint, so int literals such as 2 or 1033 become DWORDs. A
				// negative value makes Convert.ToUInt32 throw.
				if (field is string) writer.Write(Encoding.GetEncoding(28591).GetBytes(Utils.convertAccents((string)field) + "\0"));
				else if (field is byte[]) writer.Write((byte[])field);
				else writer.Write(Convert.ToUInt32(field));
			}
			byte[] data = packet.ToArray();
			// The length counts the header and is stored low byte first. Example: 0x0C with 2 and
			// "Lobby" is 4 + 4 + 6 = 14 bytes, giving 0x0E, 0x00.
			data[2] = (byte)data.Length;
			data[3] = (byte)(data.Length >> 8);
			// The lock keeps whole packets from interleaving when two callers send at once. A
			// failed write disconnects instead of throwing to the caller.
			try { lock (this) _ns.Write(data, 0, data.Length); }
			catch { Disconnect(false); }
		}

		string ReadString(BinaryReader reader)
		{
			MemoryStream text = new MemoryStream();
			// Reads up to and including the NUL terminator. A body without a NUL throws
			// EndOfStreamException, which ReceiveData turns into a disconnect.
			for (byte b = reader.ReadByte(); b != 0; b = reader.ReadByte()) text.WriteByte(b);
			// Undoes SendPacket's string encoding: code page 28591, then unconvertAccents.
			return Utils.unconvertAccents(Encoding.GetEncoding(28591).GetString(text.ToArray()));
		}

		void Parse(byte id, BinaryReader reader)
		{
			uint status;
			// Packet ids not listed here are read and ignored.
			switch (id)
			{
				case 0x25:	// SID_PING
					// Returns the server's 4-byte value unchanged.
					SendPacket(0x25, reader.ReadUInt32());
					break;

				case 0x50:	// SID_AUTH_INFO
					reader.ReadUInt32();
					uint server_token = reader.ReadUInt32();
					reader.ReadBytes(12);
					// Arguments are evaluated left to right, so the first string read is the file
					// name and the second is the formula.
					EventOnAuthInfo(server_token, ReadString(reader), ReadString(reader));
					break;

				case 0x51:	// SID_AUTH_CHECK
					status = reader.ReadUInt32();
					// Non-zero statuses are formatted with plain hex here but with "X2" in the
					// next two handlers. So status 1 from 0x53 reads "0x53-01", and status 2 from
					// 0x54 reads "0x54-02".
					if (status != 0) throw new ExceptionBNET("0x51-" + status.ToString("X"), this);
					AppendTextBNET("Version and CD-keys accepted", Color.Green);
					_nls = new NLS(_username, _password);
					// _nls is created here because the 0x53 handler needs the same client key that
					// is sent now.
					SendPacket(0x53, _nls.ClientKey, _username);
					break;

				case 0x53:	// SID_AUTH_ACCOUNTLOGON
					status = reader.ReadUInt32();
					if (status != 0) throw new ExceptionBNET("0x53-" + status.ToString("X2"), this);
					byte[] salt = reader.ReadBytes(32);
					// The body holds a 32-byte salt and then a 32-byte server key. The proof is
					// built from both and from the client key sent in 0x53.
					SendPacket(0x54, _nls.PasswordProof(_nls.ClientKey, salt, reader.ReadBytes(32)));
					break;

				case 0x54:	// SID_AUTH_ACCOUNTLOGONPROOF
					status = reader.ReadUInt32();
					if (status != 0) throw new ExceptionBNET("0x54-" + status.ToString("X2"), this);
					// Enters chat with two strings: the username and an empty string.
					SendPacket(0x0A, _username, "");
					break;

				case 0x0A:	// SID_ENTERCHAT
					AppendTextBNET("Logged on as " + ReadString(reader), Color.Green);
					// Requests the configured channel with the flag value 2.
					SendPacket(0x0C, 2, _channel);
					break;

				case 0x0F:	// SID_CHATEVENT
					uint evt = reader.ReadUInt32();
					// Skips the 20 bytes between the event id and the user name.
					reader.ReadBytes(20);
					EventOnChat(evt, ReadString(reader), ReadString(reader));
					break;
			}
		}

		/// <summary>
		/// Each failure has its own code, in order: empty file name (0x50-1), empty formula
		/// (0x50-2), invalid key (0x50-3), no exe info (0x50-4), checksum failure (0x50-5). Empty
		/// keys are skipped, so with only the first key set the packet carries a key count of 1.
		/// The client token comes from TickCount cast to uint, so a negative tick count wraps. Each
		/// key adds five fields: 26, product, value, 0 and its hash. The exe info and username
		/// follow the keys. SendPacket writes ints and uints as DWORDs and the hash bytes raw.
		/// </summary>
		void EventOnAuthInfo(uint server_token, string mpq_name, string formula)
		{
			if (mpq_name == "") throw new ExceptionBNET("0x50-1", this);
			if (formula == "") throw new ExceptionBNET("0x50-2", this);

			ArrayList decoders = new ArrayList();
			foreach (string key in new string[] { _key_roc, _key_tft })
			{
				if (key == "") continue;
				CDKeyDecoder decoder = new CDKeyDecoder(key);
				if (!decoder.IsValid) throw new ExceptionBNET("0x50-3", this);
				decoders.Add(decoder);
			}

			string[] files = new string[] { "war3.exe", "Storm.dll", "game.dll" };
			for (int i = 0; i < files.Length; i++) files[i] = Path.Combine(_game_folder, files[i]);
			string exe_info;
			uint version = CheckRevision.GetExeInfo(files[0], out exe_info);
			if (version == 0) throw new ExceptionBNET("0x50-4", this);
			uint checksum;
			if (!CheckRevision.Compute(formula, mpq_name, files, out checksum)) throw new ExceptionBNET("0x50-5", this);

			_client_token = (uint)Environment.TickCount;
			ArrayList fields = new ArrayList(new object[] { _client_token, version, checksum, decoders.Count, 0 });
			foreach (CDKeyDecoder decoder in decoders)
				fields.AddRange(new object[] { 26, decoder.Product, decoder.Value1, 0, decoder.GetHash(_client_token, server_token) });
			fields.Add(exe_info);
			fields.Add(_username);
			SendPacket(0x51, fields.ToArray());
		}

		/// <summary>
		/// Events not listed here are ignored.
		/// </summary>
		void EventOnChat(uint evt, string user, string text)
		{
			switch (evt)
			{
				case 0x01:	// EID_SHOWUSER
					// Users already present when the bot joins arrive this way, with no
					// announcement or relay.
					AddUser(user);
					break;

				case 0x02:	// EID_JOIN
					AddUser(user);
					AppendTextBNET(user + " has joined " + _channel, Color.Green);
					// Join and leave are relayed only when notifications are also enabled.
					if (Relay(_notifications)) _socketIRC.EventFromBNETJoin(user, _channel);
					break;

				case 0x03:	// EID_LEAVE
					// Seen runs before the removal, so a leaving user is still stamped.
					// ArrayList.Remove does nothing for a name that is not in the list.
					Seen(user);
					_users.Remove(user);
					_form.Invoke(_form.TreeviewEdit, new object[] { "remove_bnet", new string[] { user }, "listBNET_USERS" });
					AppendTextBNET(user + " has left " + _channel, Color.Green);
					if (Relay(_notifications)) _socketIRC.EventFromBNETLeave(user, _channel);
					break;

				case 0x04:	// EID_WHISPER
					// Exposed through GetLastWhisperer.
					_last_whisperer = user;
					AppendTextBNET("From " + user + ": " + text, Color.MediumSeaGreen);
					if (Relay(true)) _socketIRC.EventFromBNETWhisper(user, text);
					break;

				case 0x05:	// EID_TALK
					Seen(user);
					AppendTextBNET("<" + user + "> " + text, Color.Black);
					if (Relay(true)) _socketIRC.EventFromBNETTalk(user, text);
					break;

				case 0x07:	// EID_CHANNEL
					// For this event the text holds the channel name. The list is emptied before
					// the show-user events for the new channel refill it.
					_channel = text;
					_users.Clear();
					_form.Invoke(_form.TreeviewEdit, new object[] { "clear_bnet", new string[] { "" }, "listBNET_USERS" });
					// Set before the form's join handler and the IRC announcement, so
					// GetUsersListBNET starts answering from here.
					_ready = true;
					_form.Invoke(_form.OnJoinChannelBNET);
					AppendTextBNET("Joined channel " + text, Color.Green);
					// Channel entry, info and error messages go to IRC whenever IRC is ready, even
					// with broadcasting off.
					if (_socketIRC.IsReady()) _socketIRC.EventFromBNETEnterChannel(_username, text);
					break;

				case 0x0A:	// EID_WHISPERSENT
					AppendTextBNET("To " + user + ": " + text, Color.MediumSeaGreen);
					break;

				case 0x12:	// EID_INFO
					AppendTextBNET(text, Color.Blue);
					if (_socketIRC.IsReady()) _socketIRC.EventFromBNETInfo(text);
					break;

				case 0x13:	// EID_ERROR
					AppendTextBNET(text, Color.Red);
					if (_socketIRC.IsReady()) _socketIRC.EventFromBNETError(text);
					break;

				case 0x17:	// EID_EMOTE
					Seen(user);
					AppendTextBNET("* " + user + " " + text, Color.Purple);
					if (Relay(true)) _socketIRC.EventFromBNETEmote(user, text);
					break;
			}
		}

		bool Relay(bool notification)
		{
			// With true as the argument, the result depends only on the broadcast setting and the
			// IRC side being ready.
			return _broadcast_enabled && notification && _socketIRC.IsReady();
		}

		void Seen(string user)
		{
			// The time is stored under the upper-cased name. The in-memory list keeps the name's
			// original case.
			IniFile.IniWriteValue("LastSeen", user.ToUpper(), DateTime.Now.ToString());
			// Moves a known name to the front without growing the list. A new name grows it to 11
			// when it was full, and RemoveAt(10) drops the oldest.
			_last_seen.Remove(user);
			_last_seen.Insert(0, user);
			if (_last_seen.Count > 10) _last_seen.RemoveAt(10);
		}

		void AddUser(string user)
		{
			// Users listed at channel entry are stamped too. The form is told to add the name even
			// when the list already had it.
			Seen(user);
			if (!_users.Contains(user)) _users.Add(user);
			_form.Invoke(_form.TreeviewEdit, new object[] { "add_bnet", new string[] { user }, "listBNET_USERS" });
		}

		void AppendTextBNET(string message, Color color)
		{
			AppendText(new string[] { message }, new Color[] { color }, true, "richTextBoxBNET_CHANNEL");
		}


		public override void EventOnConnect()
		{
			// Discards bytes left from an earlier session so they cannot prefix the new frames.
			_received = new MemoryStream();
			AppendTextBNET("Connected to " + _hostname, Color.Green);
			_form.Invoke(_form.OnConnectBNET);
			// A single raw byte, sent before any framed packet and outside SendPacket's lock.
			_ns.WriteByte(1);
			// The product value depends on whether a second key is configured. The other values
			// are fixed.
			SendPacket(0x50, 0, 0x49583836, (_key_tft != "" ? 0x57335850 : 0x57415233), 0x1A, 0, 0, 0, 1033, 1033, "USA", "United States");
		}

		public override void EventOnDisconnect(bool natural)
		{
			// The names are cleared here, but _ready is left as it is.
			_users.Clear();
			// Exceptions from the form calls are swallowed so the IRC notice still goes out.
			try
			{
				AppendTextBNET("Disconnected from " + _hostname, Color.Red);
				_form.Invoke(_form.OnDisconnectBNET, new object[] { natural });
			}
			catch {}
			// IRC hears of the loss only when it is ready, whatever the broadcast flags say.
			if (_socketIRC.IsReady()) _socketIRC.EventFromBNETDisconnect(natural);
		}

		public override void EventOnFailConnecting()
		{
			try
			{
				AppendTextBNET("Unable to connect to " + _hostname, Color.Red);
				_form.Invoke(_form.OnDisconnectBNET, new object[] { false });
			}
			catch {}
		}


		/// <summary>
		/// Messages from IRC go through SendDataSelf. They are dropped while not connected and,
		/// because they start with "[irc]", always echoed in the local pane.
		/// </summary>
		public void EventFromIRCTalk(string user, string text) { SendDataSelf("[irc] <" + user + "> " + text); }
		public void EventFromIRCEmote(string user, string text) { SendDataSelf("[irc] * " + user + " " + text); }
		public void EventFromIRCJoin(string user, string channel) { SendDataSelf("[irc] " + user + " has joined #" + channel); }
		public void EventFromIRCPart(string user, string channel) { SendDataSelf("[irc] " + user + " has left #" + channel); }
		public void EventFromIRCQuit(string user, string reason) { SendDataSelf("[irc] " + user + " has quit IRC (" + reason + ")"); }
		public void EventFromIRCKick(string user, string channel) { SendDataSelf("[irc] " + user + " has been kicked from #" + channel); }
	}
}
