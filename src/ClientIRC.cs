/*
 * Runs the IRC side of a chat bridge: it loads server settings, parses incoming server lines,
 * passes them on as events to plugins, the form's user list and log, and the linked BNET client,
 * and posts BNET events into the main IRC channel. Outgoing text goes from SendDataSelf through a
 * flood limiter to SendDataChat, which turns slash commands into raw IRC lines for SendData. The
 * send queue and its counter are shared between callers and the timer thread, and a partial line
 * is kept between ReceiveData calls. SetBNETClient must be called before any event that forwards
 * to the BNET side or answers a "!" command.
 */
using System;
using System.Threading;
using System.Text;
using System.Collections;
using System.Drawing;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Text.RegularExpressions;



namespace QuasaBex
{
	public class ClientIRC : Client
	{
        /// <summary>
        /// Set by the end-of-MOTD reply. Until then incoming lines are echoed raw in gray, and
        /// NOTICE lines are not handled as notices.
        /// </summary>
        bool _end_motd = false;
        string _nickname;
        string _secondary_channel;
        /// <summary>
        /// Cleared by Ping and set again when a PONG arrives, so GotPong shows whether the server
        /// answered the last ping.
        /// </summary>
        bool _pong;

        ClientBNET _socketBNET;

        /// <summary>
        /// Lines from the "perform" setting. They are sent through SendDataSelf once the MOTD ends,
        /// so slash commands in them are interpreted.
        /// </summary>
        ArrayList _perform = new ArrayList();

        /// <summary>
        /// Lines held back by the flood limiter. Access to it and to _count is guarded by
        /// lock(_queue), because the timer callback runs on another thread.
        /// </summary>
        ArrayList _queue = new ArrayList();
        System.Timers.Timer _flood_timer = new System.Timers.Timer(1000);
        /// <summary>
        /// Number of recent immediate sends. It is capped at 5 by SendDataSelf and drains by one
        /// per idle timer tick.
        /// </summary>
        int _count;
        /// <summary>
        /// Holds the characters of a line whose terminator has not arrived yet, so a line split
        /// across two reads is still parsed whole.
        /// </summary>
        string _line = "";

        public ClientIRC(Form1 form, string version) : base(form, version)
		{
            // AutoReset keeps the one-second tick repeating until FloodControl stops it.
            _flood_timer.AutoReset = true;
            _flood_timer.Elapsed += new System.Timers.ElapsedEventHandler(FloodControl);

        }

		public void	SetBNETClient ( ClientBNET bnet ) { _socketBNET = bnet; }


        public string GetNickname() { return _nickname; }
		public		bool	GotPong		( )	{ return _pong; }



        /// <summary>
        /// Runs on every one-second tick. If anything is queued, it sends exactly one queued line
        /// and leaves _count as it is. Otherwise it lowers _count by one and stops the timer at
        /// zero. With 8 lines sent at once, 5 go out straight away and the other 3 follow one per
        /// second. After that, five idle ticks bring _count back to 0.
        /// </summary>
        public	void	FloodControl			( object	source, System.Timers.ElapsedEventArgs e )
		{
            string data = null;
            lock (_queue) if (_queue.Count > 0)
            {
                data = (string)_queue[0];
                _queue.RemoveAt(0);
            }
            else
            {
                _count--;
                if (_count < 0) _count = 0;
                if (_count == 0) _flood_timer.Stop();
            }
            // Sending happens outside the lock so the network write does not hold the queue lock.
            if (data != null) SendDataChat(data);
        }


		/// <summary>
		/// Reads the IRC and bridge sections of the INI file and returns true only when server, a
		/// positive port, nickname and channel are all set. Otherwise it logs an error in red. The
		/// secondary channel is optional.
		/// </summary>
		public	override bool	LoadSettings			( )
		{
            _hostname = IniFile.IniReadValue("IRC", "server");
			string port_str = IniFile.IniReadValue("IRC", "port");
			// An empty port leaves the previous _port unchanged. A non-numeric value makes
			// Convert.ToInt32 throw.
			if ( port_str != "" ) _port = System.Convert.ToInt32( port_str );
			_nickname = IniFile.IniReadValue("IRC", "nickname");
			_channel = IniFile.IniReadValue("IRC", "channel");
			_secondary_channel = IniFile.IniReadValue("IRC", "secondary_channel");
		
			_perform.Clear( );
			string	list	=	IniFile.IniReadValue("IRC", "perform");
			string[]	strings		=	list.Split('\u0001');
			foreach ( string str in strings ) _perform.Add(str.Trim( ) );
		
			_notifications = (IniFile.IniReadValue("QuasaBex", "notificationsIRCtoBNET" ) == "1");
			_broadcast_enabled = (IniFile.IniReadValue("QuasaBex", "IRCtoBNET" ) == "1");

            // Channel names are stored without the leading '#'. Every JOIN and PRIVMSG adds it.
            if (_hostname != "" && _port > 0 && _nickname != ""  && _channel != "" ) return true;
            else { AppendTextIRC("Fill IRC settings before connecting", Color.Red, true); return false; }
		}
		
        /// <summary>
        /// Reads only while data is already waiting, so the call never blocks on the socket. Each
        /// 512-byte chunk is decoded with the default encoding and split into lines.
        /// </summary>
        public	override void	ReceiveData			( )
		{
			int bytes_read;
			string buffer = "";
			while ( !_stop && _ns.DataAvailable )
			{
				try
				{
					Byte[] receive_bytes = new Byte[512];
						bytes_read = _ns.Read	(	receive_bytes, 0, receive_bytes.Length);
						buffer = System.Text.Encoding.Default.GetString(receive_bytes, 0, bytes_read);
						for (int i = 0; i < buffer.Length; i ++) {
							// CR, LF and the character 0x0F all end the current line. A CRLF pair
							// gives one parse, because the second terminator finds _line empty.
							if (buffer[i] != '\n' && buffer[i] != '\r' && buffer[i]!=(char)0x0F) {
								_line = _line + buffer[i];
							} else {
								if (_line != "") {
									Parse	(	_line	);
								}
								_line = "";
							}
						}
				}
				catch
				{ AppendTextIRC("Error while receiving IRC data", Color.Red, true);	Disconnect( false ); }
			}
		}
	
        /// <summary>
        /// Sends one raw IRC line, ending it with LF. It does nothing when not connected, and any
        /// write error disconnects.
        /// </summary>
        public	override void	SendData			( string data )
		{
			try
			{
				if ( ! isConnected( ) ) return;
				data += (char)10; 
				byte[] bytes = System.Text.Encoding.Default.GetBytes(data);
				// The lock on this keeps writes from the timer thread and other callers from
				// interleaving bytes on the stream.
				if ( !_stop && _ns.CanWrite ) lock (this) _ns.Write(bytes, 0, bytes.Length);
			}
			catch
			{ Disconnect(false); }
		}


        /// <summary>
        /// Turns user input into an IRC line. Plain text becomes a PRIVMSG to the main channel. A
        /// leading '/' selects a command, and the command needs at least one space after it. So
        /// "/me" alone, or an unknown command, sends nothing.
        /// </summary>
        public			void	SendDataChat		( string data )
		{
			if ( data[0] == '/' )
			{
				int pos_end = data.IndexOf(' ', 0);
				if ( pos_end == -1 ) return;
				// For "/msg bob hi there", pos_end is 4 and the command is "MSG". The next space
				// is at 8, so the target is "bob" and the text is "hi there", giving "PRIVMSG bob
				// :hi there".
				string command = data.Substring(1, pos_end - 1).ToUpper();

				switch ( command )
				{
					case "N":
					case "NOTICE":
						int pos_end_2 = data.IndexOf(' ', pos_end + 1);
						if ( pos_end_2 > pos_end )
						{
							string target_notice = data.Substring(pos_end + 1, pos_end_2 - pos_end - 1);
							string text_notice = data.Substring(pos_end_2 + 1);
							SendData("NOTICE " + target_notice + " :" + text_notice);
							// Outgoing notices and queries are echoed through the same event
							// handlers as incoming ones, with self set to true so the display
							// swaps sender and target.
							EventOnNotice ( _nickname, target_notice, text_notice, true );
						}
						break;

					case "MSG":
						int pos_end_3 = data.IndexOf(' ', pos_end + 1);
						if ( pos_end_3 > pos_end )
						{
							string target_say = data.Substring(pos_end + 1, pos_end_3 - pos_end - 1);
							string text_say = data.Substring(pos_end_3 + 1);
							SendData("PRIVMSG " + target_say + " :" + text_say);
							EventOnTalkQuery ( _nickname, target_say, text_say, true );
						}
						break;

					case "MODE":
						int pos_end_4 = data.IndexOf(' ', pos_end + 1);
						if ( pos_end_4 > pos_end )
						{
							string channel = data.Substring(pos_end + 1, pos_end_4 - pos_end - 1);
							string target_mode = data.Substring(pos_end_4 + 1);
							SendData("MODE " + channel + " " + target_mode);
						}
						break;

					case "ME":
						SendData("PRIVMSG #" + _channel + " :\u0001ACTION " + data.Substring(pos_end + 1) + "\u0001");
						// The bot's own lines also pass through EventOnTalkChannel. They are
						// therefore logged, checked for "!" commands and broadcast to BNET like
						// messages from anyone else.
						EventOnTalkChannel( _nickname, "#" + _channel, "\u0001ACTION " + data.Substring(pos_end + 1) + "\u0001");
						break;

					case "TOPIC":
						SendData("TOPIC #" + _channel + " :" + data.Substring(pos_end + 1));
						break;

					case "WHOIS":
						SendData("WHOIS " + data.Substring( pos_end + 1 ));
						break;
				}
			}
			else
			{
				SendData("PRIVMSG #" + _channel + " :" + data);
				EventOnTalkChannel( _nickname, "#" + _channel, data );
			}
		}
		
        /// <summary>
        /// Entry point for flood-limited sending. Up to five lines go straight out. After that,
        /// lines are queued until FloodControl releases them, one per second.
        /// </summary>
        public	void	SendDataSelf			( string data )
		{
			if ( data.Length == 0 || !isConnected( ) ) return;	
			
			// The timer is started on every call, even an immediate send, so _count keeps draining
			// back toward zero.
			_flood_timer.Start();
			lock (_queue)
			{
				if(_count == 5)
				{
					_queue.Add(data);
					return;
				}
				_count++;
			}
			SendDataChat(data);
		}


        /// <summary>
        /// Parses one server line. The command is the second token when the line has at least two
        /// spaces, and the whole line or first token otherwise. For ":n!u@h PRIVMSG #c :hi" it is
        /// "PRIVMSG". For "PING :123" it is "PING".
        /// </summary>
        void	Parse			( string data )
		{
			string command;
			int pos_start, pos_end, pos_start_2;

			pos_start = data.IndexOf(' ', 0);
			pos_end = data.IndexOf(' ', pos_start + 1);

			if ( pos_start == -1) command = data;
			else
				if ( pos_end == -1 ) command = data.Substring(0, pos_start);
				else command = data.Substring(pos_start + 1, pos_end - pos_start - 1);

			command.ToUpper();
			try
			{
				switch ( command )
				{
					// In ":srv 311 me bob ...", the space after "me" sits at 11 and the next one
					// at 15, so the user is "bob". The text after the first ':' past the prefix is
					// passed on as the auth name.
					case "311":	// WHOIS Reply
						pos_end = data.IndexOf(' ', pos_end + 1);
						pos_start_2 = data.IndexOf(' ', pos_end + 1);
						string user = data.Substring(pos_end + 1, pos_start_2 - pos_end - 1);

						int pos_text = data.IndexOf(':', 1);
						string auth_name = data.Substring( pos_text + 1 );
						
						EventOnWhois ( user, auth_name );
						break;

					case "376":	// End of Motd message
						EventOnEndMotd ( );
						break;

					case "353":	// Names list
						// The channel name is taken without the '#'. The names list starts two
						// characters after the channel, skipping the space and the ':'.
						pos_start = data.IndexOf('#', 0);
						pos_end = data.IndexOf(' ', pos_start + 1);
						string channel = data.Substring(pos_start + 1, pos_end -  pos_start - 1);
						string users_list = data.Substring(pos_end + 2);

						EventOnNames ( channel, users_list.Trim() );
						break;

					case "QUIT":
						pos_start	=	data.IndexOf	(	'!', 0	);
						// The nick is the text between the leading ':' of the prefix and the '!'.
						user	=	data.Substring	(	1, pos_start-1 );
						pos_start	=	data.IndexOf	(	':', 1	);
						EventOnQuit		(	user, data.Substring(pos_start + 1) );
						break;

					case "NICK":
						pos_start	=	data.IndexOf	(	'!', 0	);						
						user	=	data.Substring	(	1, pos_start-1 );
						pos_start	=	data.IndexOf	(	':', 1	);
						EventOnNick		(	user, data.Substring(pos_start + 1) );
						break;

					case "PART":
						pos_start	=	data.IndexOf	(	'!', 0	);
						user	=	data.Substring	(	1, pos_start-1 );
						// PART and JOIN take the channel as everything after the first '#' in the
						// line.
						pos_start	=	data.IndexOf	(	'#', 0	);
						EventOnPart		(	user, data.Substring(pos_start + 1) );
						break;

					case "JOIN":
						pos_start	=	data.IndexOf	(	'!', 0	);
						user =		data.Substring	(	1, pos_start - 1);
						pos_start =		data.IndexOf	(	'#', 0	);
						EventOnJoin		(	user, data.Substring(pos_start + 1) );
						break;

					case "KICK":
						// For ":op!u@h KICK #chan victim :why", the first three spaces frame
						// "KICK", "#chan" and "victim". The +2 skips the space and the '#' of the
						// channel.
						pos_start	=			data.IndexOf	(	'!', 0	);
						user		=			data.Substring	(	1, pos_start - 1);
						pos_start	=			data.IndexOf	(	' ', 0 );
						pos_end		=			data.IndexOf	(	' ', pos_start + 1 );
						pos_start_2	=			data.IndexOf	(	' ', pos_end + 1 );
						channel		=			data.Substring	(	pos_end + 2, pos_start_2 - pos_end - 2 );
						pos_start	=			data.IndexOf	(	' ', pos_start_2 + 1);
						string kicked =			data.Substring	(	pos_start_2 + 1, pos_start - pos_start_2 - 1);
						EventOnKick		(	user, channel, kicked );
						break;

					case "NOTICE":
						if ( _end_motd )
						{
							pos_start	=	data.IndexOf	(	'!', 0	);
							// Server notices have no '!' in the prefix, so the sender name ends at
							// the first space instead.
							if ( pos_start == -1 )	pos_start	=	data.IndexOf	(	' ', 0	);
							user		=	data.Substring	(	1, pos_start-1 );
							pos_start	=	data.IndexOf	(	' ', 0	);
							pos_end	=	data.IndexOf	(	' ', pos_start + 1	);
							pos_start_2	=	data.IndexOf	(	' ', pos_end + 1	);
							string user_notice	=	data.Substring	(	pos_end + 1, pos_start_2 - pos_end - 1	);
							// The +2 skips the space and the ':' before the notice text.
							string text_notice	=	data.Substring	(	pos_start_2 + 2	).Trim(); 
							EventOnNotice	(	user, user_notice, text_notice, false	);
						}
						break;

					case "PRIVMSG":
						pos_start	=	data.IndexOf	(	'!', 0	);
						user		=	data.Substring	(	1, pos_start-1 );

						pos_start	=	data.IndexOf	(	' ', 0	);
						pos_end	=	data.IndexOf	(	' ', pos_start + 1	);
						pos_start_2	=	data.IndexOf	(	' ', pos_end + 1	);
						string user_privmsg	=	data.Substring	(	pos_end + 1, pos_start_2 - pos_end - 1	);
						string text_privmsg	=	data.Substring	(	pos_start_2 + 2	).Trim(); 

						// A target starting with '#' means a channel message. Anything else is a
						// private query to the bot.
						if (user_privmsg[0] == '#')
						{	EventOnTalkChannel(user, user_privmsg, text_privmsg);}
						else
						{	EventOnTalkQuery(user, user_privmsg, text_privmsg, false);}
						break;

					case "PONG":
						_pong = true;
						break;

					case "PING":
						// The +2 skips the space and the ':', so "PING :123" is answered with
						// "PONG 123".
						EventOnPing(data.Substring(pos_start + 2));
						break;

					case "MODE":
						// The MODE target is the third token. EventOnMode ignores it and only
						// refreshes the names of the main channel.
						pos_start = data.IndexOf(' ', pos_end + 1);
						string target = data.Substring(pos_end + 1, pos_start - pos_end - 1);
						EventOnMode(target);
						break;
				}
				// The end-of-MOTD line sets _end_motd inside the switch, so that line and all
				// later ones are not echoed here. Earlier lines are echoed with the text after the
				// second ':', when there is one.
				if ( !_end_motd )
				{
					pos_start	=	data.IndexOf	(	':', 0	);
					pos_end	=	data.IndexOf	(	':', pos_start + 1	);
					if (pos_end >= 0)
						data	=	data.Substring	(	pos_end + 1	);
					AppendTextIRC ( Unformat(data), Color.Gray, true );
				}
			}

            catch { AppendTextIRC("Error while parsing IRC data: " + data, Color.Red, true); }
        }


		/// <summary>
		/// Handles "!" commands seen in the channel. It returns false for other text so the caller
		/// can broadcast it. It returns true for built-in commands, and for other commands it
		/// returns whatever the plugins return. Replies go as notices through SendDataSelf, so long
		/// replies are flood-limited.
		/// </summary>
		public bool ProcessCommands(string user, string text)
		{
			if ( (text.Length == 0) || (text[0] != '!') ) return false;

			string[] plugin;
			string	names_list ="";
			int pos_start, pos_end;
			string command = "";
			string str = "";
			string target = "";
			string message = "";

			pos_start = text.IndexOf(' ');
			// With no space, pos_start is set to the text length. Every "pos_start + 1 >
			// text.Length" test below then means "no argument given".
			if (pos_start == -1) pos_start = text.Length;
			command = text.Substring(1, pos_start - 1);
			switch ( command.ToUpper() )
			{
				case "BNET":
					string[] users;
					users = _socketBNET.GetUsersListBNET();
					if(users.Length > 0)
					{
						SendDataSelf("/n " + user+ " \u000312 " + "Currently, "+ users.Length + " player" + (users.Length>1?"s":"") + " on Battle.net \u0002" + _socketBNET.GetChannel() + "\u0002 channel:");
						names_list = "";
						for (int i=0;i<users.Length;i++)
						{
							names_list += (names_list==""?users[i]:", " + users[i]);
							// The first batch is flushed at i = 8 and holds 9 names, and later
							// batches hold 8. With 20 players, that gives notices of 9, 8 and 3
							// names.
							if ( (i > 0) && (i % 8 == 0) ) { SendDataSelf("/n " + user+ " \u000312 " + names_list ); names_list = ""; }
						}
						if(names_list != "") SendDataSelf("/n " + user+ " \u000312 " + names_list );
					}
					else SendDataSelf("/n " + user+ " \u00034 " + "QuasaBex" +" is not connected to Battle.net.");
					break;

				case "HELP":
					// These ten notices all go through the flood limiter. From an idle state, five
					// are sent at once and the rest follow one per second.
					SendDataSelf("/n " + user+ " \u00033 " + "QuasaBex" +" " + _version + " (" + "www.chatbridge.example" + ") - Commands list:");
					SendDataSelf("/n " + user+ " \u00033 \u0002!bnet\u0002____________________Current players on Battle.net channel");
					SendDataSelf("/n " + user+ " \u00033 \u0002!help\u0002____________________Commands list");
					SendDataSelf("/n " + user+ " \u00033 \u0002!plugins\u0002_________________Running plugins list");
					SendDataSelf("/n " + user+ " \u00033 \u0002!plugin <plugin name>\u0002_____Running plugin named <plugin name> information");
					SendDataSelf("/n " + user+ " \u00033 \u0002!r <message>\u0002______________Answer <message> to the last whisper from Battle.net");
					SendDataSelf("/n " + user+ " \u00033 \u0002!seen\u0002______________________Lastest seen players on Battle.net channel");
					SendDataSelf("/n " + user+ " \u00033 \u0002!seen <player>\u0002____________Last time <player> had been seen");
					SendDataSelf("/n " + user+ " \u00033 \u0002!w <player> <message>\u0002_____Whisper <message> to <player> on Battle.net");
					SendDataSelf("/n " + user+ " \u00033 \u0002!where <player>\u0002___________Locate <player> on Battle.net");
					break;

				case "PLUGIN":
					if (pos_start + 1 > text.Length) break;
					str = text.Substring(pos_start + 1);
					plugin = Plugins.GetLoadedPluginInfo(str);
					// Plugin info arrays shorter than five entries count as "not found". Index 4
					// holds the text that is shown.
					if (plugin.Length >= 5) SendDataSelf("/n " + user+ " \u00033 " + plugin[0] + " information: " + plugin[4]);
					else SendDataSelf("/n " + user+ " \u00034 "+ "No " + str + " plugin found.");
					break;

				case "PLUGINS":
					names_list = "";
					foreach (object[] entry in Plugins.GetPlugins())
						names_list += (names_list==""?"":", ") + (string)entry[1];
					if (names_list != "") 
						SendDataSelf("/n " + user+ " \u00033 " + "QuasaBex" +" is running plugins: " + names_list + " (\u0002!plugin <plugin name>\u0002 for information).");
					else SendDataSelf("/n " + user+ " \u00033 "+ "QuasaBex" +" is running no plugins.");
					break;

				case "R":
					if (_socketBNET.GetLastWhisperer() != "")
					{
						if (pos_start + 1 > text.Length) break;
						str = text.Substring(pos_start + 1);
						// Replies to whoever last whispered the BNET client, tagging the text with
						// the IRC sender.
						_socketBNET.SendDataSelf("/w " + _socketBNET.GetLastWhisperer() + " [irc] From " + user + ": " + str);
					}
					else SendDataSelf("/n " + user+ " \u00034 No player to whisper.");
					break;

				case "SEEN":
					if (pos_start + 1 <= text.Length)
					{
						str = text.Substring(pos_start + 1);
						// Last-seen times are stored under the upper-cased player name and parsed
						// back with DateTime.Parse.
						string last = IniFile.IniReadValue("LastSeen", str.ToUpper());
						if (last == "") { SendDataSelf("/n " + user+ " \u00034 " + str + " is unknown."); break; }

						DateTime lastseen = DateTime.Parse(last);
						DateTime now = System.DateTime.Now;
						TimeSpan lasttime = now.Subtract(lastseen);
						last = string.Empty;
						// Coarser units hide finer ones. 1 day 3 h 20 min shows as "1 day 3 h",
						// and 2 h 5 min 10 s shows as "2 h 5 min".
						if (lasttime.Days > 0) last += lasttime.Days + " day" + (lasttime.Days>1?"s":"") + " ";
						if (lasttime.Hours > 0) last += lasttime.Hours + " h ";
						if (lasttime.Minutes > 0 && lasttime.Days == 0) last += lasttime.Minutes + " min ";
						if (lasttime.Seconds > 0 && lasttime.Days == 0 && lasttime.Hours == 0) last += lasttime.Seconds + " sec ";

						SendDataSelf("/n " + user+ " \u000312 " + str + ", seen " + last.Trim() + " ago.");
					}
					else
					{
						string last = _socketBNET.GetLastSeenString();
						SendDataSelf("/n " + user+ " \u000312 " + "Lastest seen players on Battle.net \u0002" + _socketBNET.GetChannel() + "\u0002 channel:");
						SendDataSelf("/n " + user+ " \u000312 " + last);
					}
					break;

				case "WHERE":
					if (pos_start + 1 > text.Length) break;
					str = text.Substring(pos_start + 1);
					_socketBNET.SendDataSelf("/where " + str);
					break;

				case "W":
					if (pos_start + 1 > text.Length) break;
					// "!w" needs both a target and a message. Without a second space it does
					// nothing but still counts as handled.
					pos_end = text.IndexOf(' ', pos_start + 1);
					if (pos_end == -1) break;

					target = text.Substring(pos_start + 1, pos_end - pos_start - 1);
					message = text.Substring(pos_end + 1);
					_socketBNET.SendDataSelf("/w " + target + " [irc] From " + user + ": " + message);
					break;

				default:
					// Unknown commands go to the plugins upper-cased, with the argument text or an
					// empty string.
					if (pos_start + 1 > text.Length) return Plugins.IRC_ProcessCommands(user,  command.ToUpper(),"");
					else return Plugins.IRC_ProcessCommands(user, command.ToUpper(), text.Substring(pos_start + 1));
			}
			return true;
		}


		/// <summary>
		/// Starts a keep-alive check. The timestamp is only a payload that the server echoes back
		/// in its PONG.
		/// </summary>
		public	void	Ping			( )
		{
			_pong = false;
			SendData("PING :" + System.DateTime.Now.ToString("yyyyMMddHHmmss"));
		}

		public	void	Quit			( )
		{
			SendData	(	"QUIT :QuasaBex - www.chatbridge.example"	);
		}

		public void AppendTextIRC(string[] messages, Color[] colors, bool time)
		{
			AppendText(messages, colors, time, "richTextBoxIRC_CHANNEL");
		}

		public	void	AppendTextIRC (	string message, Color color, bool time	)
		{
			string[] messages		=	new	string[1];
			Color[] colors		=	new	Color[1];
			messages[0]		=	message;
			colors[0]		=	color;
			AppendTextIRC	(	messages, colors, time	);
		}


		/// <summary>
		/// These helpers run the form's TreeviewEdit delegate on the UI thread through
		/// Control.Invoke, which waits for it to finish. Each passes an action name, the nick
		/// arguments and the target list name.
		/// </summary>
		bool UserIsInChannel ( string user )
		{
			return (bool)_form.Invoke(_form.TreeviewEdit, new object[] {"in_channel_irc", new string[]{user}, "listIRC_USERS" });
		}

		void AddUser(string user)
		{
			_form.Invoke(_form.TreeviewEdit, new object[] {"add_irc", new string[]{user}, "listIRC_USERS" });
		}

		void AddAllUsers( string[] users_list)
		{
			_form.Invoke(_form.TreeviewEdit, new object[]{"add_all_irc", users_list, "listIRC_USERS"});
		}

		void RemoveUser(string user)
		{
			_form.Invoke(_form.TreeviewEdit, new object[] { "remove_irc", new string[]{user}, "listIRC_USERS" });
		}

		void ChangeUser(string user, string new_nick)
		{
			_form.Invoke(_form.TreeviewEdit, new object[] { "change_irc", new string[]{user, new_nick}, "listIRC_USERS" });
		}

		void ClearUsers()
		{
			_form.Invoke(_form.TreeviewEdit, new object[] { "clear_irc", new string[]{"", ""}, "listIRC_USERS" });
		}



		/////////////////////////////////////////////////
		///// Virtual functions from parent class ///////
		/////////////////////////////////////////////////


		public override void EventOnConnect()
		{
			// Resets state for the new session. _pong starts true so a check before the first ping
			// does not count as a missed reply, and any partial line from the old connection is
			// thrown away.
			_end_motd = false;
			_pong = true;
			_line = "";
			AppendTextIRC("Connected to " + _hostname, Color.Green, true);

			_form.Invoke(_form.OnConnectIRC);
			// Registers the connection with USER and NICK. Joining is deferred until the MOTD has
			// ended.
			SendData("USER " + _nickname.ToLower() + " \"chatbridge.example\" \"" + _hostname + "\" :" + _nickname);
			SendData("NICK " + _nickname);
			Plugins.IRC_EventOnConnect();
		}

		public override void EventOnDisconnect(bool natural)
		{
			// UI failures here are swallowed so the plugins are still told about the disconnect.
			try
			{
				AppendTextIRC("Disconnected from " + _hostname, Color.Red, true);
				_form.Invoke(_form.OnDisconnectIRC, new object[] { natural });
			}
			catch {}
			Plugins.IRC_EventOnDisconnect();
		}

		public override void EventOnFailConnecting()
		{
			try
			{
				AppendTextIRC("Unable to connect to " + _hostname, Color.Red, true);
				_form.Invoke(_form.OnDisconnectIRC, new object[] { false });
			}
			catch {}
			Plugins.IRC_EventOnFailConnecting();
		}

		private void EventOnPing(string data)
		{
			SendData("PONG " + data);
		}

		/// <summary>
		/// Joins the main channel, then the optional secondary one, runs the perform commands, and
		/// only then marks the client ready.
		/// </summary>
		private void EventOnEndMotd()
		{
			_end_motd = true;
			SendData("JOIN #" + _channel);
			if (_secondary_channel != "") SendData("JOIN #" + _secondary_channel);
			foreach ( string str in _perform ) SendDataSelf(str.Trim());
			_ready = true;
		}

		private void EventOnNames(string channel, string users_list)
		{
			Plugins.IRC_EventOnNames(channel, users_list);
			string[] users = users_list.Split(' ');
			// The form is told about the join before the user list is filled.
			_form.Invoke(_form.OnJoinChannelIRC);
			AddAllUsers(users);
		}

		private void EventOnMode(string channel)
		{
			SendData("NAMES #" + _channel);
		}

		private void EventOnWhois(string user, string auth_name)
		{
			Plugins.IRC_EventOnWhois(user, auth_name);
		}

		/// <summary>
		/// QUIT, PART, JOIN and KICK all follow the same order: plugins, then the user list, then
		/// the log. The event is forwarded to BNET only when broadcast and notifications are both
		/// enabled and the BNET client is ready.
		/// </summary>
		private void EventOnQuit(string user, string reason)
		{
			Plugins.IRC_EventOnQuit(user, reason);
			RemoveUser(user);
			AppendTextIRC("* " + user + " has quit IRC (" + Unformat(reason) + ")", Color.DarkBlue, true);
			if (!_broadcast_enabled) return;
			if (_notifications && _socketBNET.IsReady()) _socketBNET.EventFromIRCQuit(user, reason);
		}

		private void EventOnNick(string user, string new_nick)
		{
			Plugins.IRC_EventOnNick(user, new_nick);
			ChangeUser(user, new_nick);
			AppendTextIRC("* " + user + " is now known as " + new_nick, Color.Green, true);	
			// not handled in notifications
		}

		private void EventOnPart(string user, string channel)
		{
			Plugins.IRC_EventOnPart(user, channel);
			RemoveUser(user);
			// The log names the configured main channel, not the channel that was parsed.
			AppendTextIRC("* " + user + " has left #" + _channel, Color.Green, true);
			if (!_broadcast_enabled) return;
            if (_notifications && _socketBNET.IsReady()) _socketBNET.EventFromIRCPart(user, channel);
		}

		private void EventOnJoin(string user, string channel)
		{
			Plugins.IRC_EventOnJoin(user, channel);
			AddUser(user);
			AppendTextIRC("* " + user + " has joined #" + _channel, Color.Green, true);
			if (!_broadcast_enabled) return;
            if (_notifications && _socketBNET.IsReady()) _socketBNET.EventFromIRCJoin(user, channel);
		}

		private void EventOnKick(string kicker, string channel, string kicked)
		{
			Plugins.IRC_EventOnKick(kicker, channel, kicked);
			RemoveUser(kicked);
			AppendTextIRC("* " + kicked + " has been kicked from #" + channel + " by " + kicker, Color.Green, true);
			// When the bot itself is kicked, it rejoins the main channel at once, even if the kick
			// came from the secondary channel.
			if (kicked == _nickname) SendData("JOIN #" + _channel);
			if (!_broadcast_enabled) return;
            if (_notifications && _socketBNET.IsReady()) _socketBNET.EventFromIRCKick(kicked, channel);
		}

		private void EventOnNotice(string user_from, string user_to, string message, bool self)
		{
			string evt = "";
			if (self)
			{
				// For outgoing notices the two names are swapped, so the log shows "-> -target-
				// text".
				evt = "-> ";
				string tmp = user_to;
				user_to = user_from;
				user_from = tmp;
			}

			AppendTextIRC(evt + "-" + user_from + "- " + Unformat(message), Color.Brown, true);
		}

		private void EventOnTalkChannel(string user, string channel, string message)
		{
			bool action = (((message.Length > 7) && (message.Substring(1, 7) == "ACTION ")));
			if (action)
				message = Unformat(message.Substring(8, message.Length - 8 - 1));
			else
				message = Unformat(message);

			if (action) 
				Plugins.IRC_EventOnEmote(user, channel.Substring(1), message);
			else
				Plugins.IRC_EventOnTalkChannel(user, channel.Substring(1), message);

			if (action) AppendTextIRC("* " + user + " " + message, Color.Purple, true);
			else AppendTextIRC("<" + user + "> " + message, Color.Black, true);

			// Text handled as a "!" command is not broadcast to BNET.
			if (ProcessCommands(user, message)) return;

			if (!_broadcast_enabled) return;
            if (_socketBNET.IsReady())
            {
                if (action) _socketBNET.EventFromIRCEmote(user, message);
                else _socketBNET.EventFromIRCTalk(user, message);
            }
		}

		private void EventOnTalkQuery(string user_from, string user_to, string message, bool self)
		{
			string evt = "";
			if (self)
			{
				evt = "-> ";
				string tmp = user_to;
				user_to = user_from;
				user_from = tmp;
			}

			// Private actions are shown as "-nick waves-", and plain queries as "-nick- text".
			if ((message.Length > 7) && (message.Substring(1, 7) == "ACTION "))
				AppendTextIRC(evt + "-" + user_from + " " + Unformat(message.Substring(8, message.Length - 8 - 1)) + "-", Color.Brown, true);
			else
				AppendTextIRC(evt + "-" + user_from + "- " + Unformat(message), Color.Brown, true);
		}




		/////////////////////////////////////
		//// notifications
		/////////////////////////////////////

		public void EventFromBNETDisconnect(bool natural)
		{
			// A natural disconnect posts nothing. Only an unnatural one is announced in the
			// channel.
			if (natural) return;
			// BNET events are sent to the main channel with IRC colour codes. SendData itself does
			// nothing when not connected, and the local echo is skipped in that case too.
			SendData("PRIVMSG #" + _channel + " :\u00034 " + _socketBNET.GetUsername() + " has been disconnected from Battle.net. Broadcast is now interrupted.");
			if (isConnected())
				AppendTextIRC(new string[] { "<" + _nickname + "> ", _socketBNET.GetUsername() + " has been disconnected from Battle.net. Broadcast is now interrupted." }, new Color[] { Color.Black, Color.Red }, true);
		}

		public void EventFromBNETTalk(string username, string text)
		{
			SendData("PRIVMSG #" + _channel + " :\u00036 " + username + ": \u000314" + text);
			if (isConnected()) AppendTextIRC(new string[] { "<" + _nickname + "> ", username + ": ", text }, new Color[] { Color.Black, Color.Purple, Color.Black }, true);
		}

		public void EventFromBNETEmote(string username, string text)
		{
			SendData("PRIVMSG #" + _channel + " :\u00036 " + username + " " + text);
			if (isConnected()) AppendTextIRC(new string[] { "<" + _nickname + "> ", username + " " + text }, new Color[] { Color.Black, Color.Purple }, true);
		}

		public void EventFromBNETWhisper(string username, string text)
		{
			SendData("PRIVMSG #" + _channel + " :\u000310 From " + username + ": \u000314" + text);
			if (isConnected()) AppendTextIRC(new string[] { "<" + _nickname + "> ", "From " + username + ": " + text }, new Color[] { Color.Black, Color.MediumSeaGreen }, true);
		}

		public void EventFromBNETJoin(string username, string channel)
		{
			SendData("PRIVMSG #" + _channel + " :\u000310 " + username + "\u00033 has joined " + channel);
			if (isConnected()) AppendTextIRC(new string[] { "<" + _nickname + "> ", username + " has joined " + channel }, new Color[] { Color.Black, Color.Green }, true);
		}

		public void EventFromBNETLeave(string username, string channel)
		{
			SendData("PRIVMSG #" + _channel + " :\u000310 " + username + "\u00033 has left " + channel);
			if (isConnected()) AppendTextIRC(new string[] { "<" + _nickname + "> ", username + " has left " + channel }, new Color[] { Color.Black, Color.Green }, true);
		}

		public void EventFromBNETEnterChannel(string username, string channel)
		{
			SendData("PRIVMSG #" + _channel + " :\u00034 " + _nickname + " is now broadcasting Battle.net \u0002" + channel + "\u0002 channel.");
			if (isConnected()) AppendTextIRC(new string[] { "<" + _nickname + "> ", username + " is now broadcasting Battle.net " + channel + " channel." }, new Color[] { Color.Black, Color.Red }, true);
		}

		public void EventFromBNETInfo(string text)
		{
			SendData("PRIVMSG #" + _channel + " :\u000312 " + text);
			if (isConnected()) AppendTextIRC(new string[] { "<" + _nickname + "> ", text }, new Color[] { Color.Black, Color.Blue }, true);
		}

		public void EventFromBNETError(string text)
		{
			SendData("PRIVMSG #" + _channel + " :\u00034 " + text);
			if (isConnected()) AppendTextIRC(new string[] { "<" + _nickname + "> ", text }, new Color[] { Color.Black, Color.Red }, true);
		}



		private string Unformat ( string message )
		{
			Regex re;
			re = new Regex("\u0003([0-9]{1,2},[0-9]{1,2})", RegexOptions.IgnoreCase );
			message = re.Replace(message, "");
			re = new Regex("\u0003([0-9]{1,2})", RegexOptions.IgnoreCase );
			message = re.Replace(message, "");
			re = new Regex("", RegexOptions.IgnoreCase );
			return re.Replace(message, "");
		}
	}
}
