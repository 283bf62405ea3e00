/*
 * Tests of the IRC side: the settings check, rejoining a line split across reads, joining both
 * channels with the perform list, following other users in the channel view, send throttling, and
 * bot commands with no Battle.net session. Most tests use the local IRC server on 6667. One uses
 * its own listener on 16667 to control when bytes arrive.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using Xunit;

namespace QuasaBex.Tests
{
	public class IrcTests
	{
		[Fact]
		public void ConnectAsksForSettingsOrReportsServerDown()
		{
			// An empty IRC section makes the settings check fail before any connection is tried.
			System.IO.File.WriteAllText(System.IO.Path.Combine(Setup.Folder, "QuasaBex.ini"), "[IRC]\n");
			using (Window window = new Window())
			{
				window.Connect("IRC", "Fill IRC settings before connecting");
				// Nothing listens on port 6699, so connecting fails.
				Setup.Settings("down", irc_port: 6699);
				window.Connect("IRC", "Unable to connect to 127.0.0.1");
			}
		}

		[Fact]
		public void ALineSplitAcrossTwoReadsIsParsedWhole()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 16667);
			listener.Start();
			Setup.Settings("split", irc_port: 16667);
			using (Window window = new Window())
			{
				window.Click("IRC");
				using (TcpClient server = listener.AcceptTcpClient())
				{
					// A five-second timeout makes a missing reply fail the test instead of hanging
					// it.
					server.ReceiveTimeout = 5000;
					StreamReader reader = new StreamReader(server.GetStream());
					// Sends "PING :ab" (8 bytes) and pauses 500 ms, so the client reads it apart
					// from "cd\r\n". The reply must be "PONG abcd", proving the client rejoined
					// the pieces.
					server.GetStream().Write(Encoding.ASCII.GetBytes("PING :ab"), 0, 8);
					Thread.Sleep(500);
					server.GetStream().Write(Encoding.ASCII.GetBytes("cd\r\n"), 0, 4);
					string line = reader.ReadLine();
					while (!line.StartsWith("PONG")) line = reader.ReadLine();
					Assert.Equal("PONG abcd", line);
				}
			}
			listener.Stop();
		}

		[Fact]
		public void ConnectJoinsBothChannelsRunsPerformAndQuitsByHand()
		{
			using (Irc alice = new Irc("Alice", "join", "joinb"))
			using (Window window = new Window())
			{
				Setup.Settings("join", "/n Alice performed\u0001/msg Alice twice");
				window.Connect("IRC", "Connected to 127.0.0.1");
				alice.WaitLine("JOIN :#join");
				alice.WaitLine("JOIN :#joinb");
				alice.WaitLine("NOTICE Alice :performed");
				alice.WaitLine("PRIVMSG Alice :twice");
				window.WaitUsers("IRC", "@Alice");
				// A second click on the connect button disconnects with a quit message.
				window.Click("IRC");
				alice.WaitLine("QUIT :\"QuasaBex - www.chatbridge.example");
				window.WaitPane("IRC", "Disconnected from 127.0.0.1");
			}
		}

		[Fact]
		public void ChannelViewFollowsOtherUsers()
		{
			using (Irc alice = new Irc("Alice", "view"))
			using (Window window = Window.Bridge("view"))
			{
				using (Irc bob = new Irc("Bob", "view"))
				{
					window.WaitUsers("IRC", "Bob");
					// A notice and a private message to the bridge both show in the "-Bob-" form.
					bob.Send("PRIVMSG #view :café é\r\nPRIVMSG #view :\u0001ACTION waves\u0001\r\nNOTICE QuasaBex :psst\r\nPRIVMSG QuasaBex :private");
					window.WaitPane("IRC", "<Bob> café é");
					window.WaitPane("IRC", "* Bob waves");
					window.WaitPane("IRC", "-Bob- psst");
					window.WaitPane("IRC", "-Bob- private");
					bob.Send("NICK Bobby");
					window.WaitUsers("IRC", "Bobby");
					bob.Send("PART #view");
					window.WaitPane("IRC", "* Bobby has left #view");
					// "Bob" is also part of "Bobby", so this checks the renamed user is gone too.
					Assert.DoesNotContain("Bob", window.Users("IRC"));
				}
				using (Irc carol = new Irc("Carol", "view"))
				{
					window.WaitUsers("IRC", "Carol");
					carol.Send("QUIT :bye");
				}
				window.WaitPane("IRC", "* Carol has quit IRC (\"bye\")");
				// After the kick, the bridge rejoins and stays connected.
				alice.Send("KICK #view QuasaBex :out");
				window.WaitPane("IRC", "* QuasaBex has been kicked from #view by Alice");
				alice.WaitLine("QuasaBex!~quasabex@127.0.0.1 JOIN :#view");
				window.WaitUsers("IRC", "QuasaBex");
				Assert.Contains("Disconnect IRC", window.Form.Controls.Find("buttonIRC_CONNECT", true)[0].Text);
			}
		}

		[Fact]
		public void TypedLinesReachTheServerFiveAtOnceThenOneASecond()
		{
			using (Irc alice = new Irc("Alice", "typed"))
			using (Window window = Window.Bridge("typed"))
			{
				// Op status lets the bridge set the topic and mode typed later.
				alice.Send("MODE #typed +o QuasaBex");
				for (int i = 1; i <= 6; i++) window.Type("IRC", "line " + i);
				// The first five lines go out at once. The sixth must wait at least 0.8 seconds
				// after the fifth.
				Assert.True(alice.WaitLine("PRIVMSG #typed :line 6") - alice.WaitLine("PRIVMSG #typed :line 5") > TimeSpan.FromSeconds(0.8));
				string[] typed = { "/me dances", "/msg Alice hi", "/n Alice note", "/topic New topic", "/mode #typed +m" };
				foreach (string line in typed) window.Type("IRC", line);
				alice.WaitLine("PRIVMSG #typed :\u0001ACTION dances\u0001");
				alice.WaitLine("PRIVMSG Alice :hi");
				alice.WaitLine("NOTICE Alice :note");
				alice.WaitLine("TOPIC #typed :New topic");
				alice.WaitLine("MODE #typed +m");
			}
		}

		[Fact]
		public void BotCommandsAnswerWithoutBattleNet()
		{
			using (Irc alice = new Irc("Alice", "bot"))
			using (Window window = Window.Bridge("bot"))
			{
				// All four commands are sent while Battle.net is not connected.
				alice.Send("PRIVMSG #bot :!help\r\nPRIVMSG #bot :!r hi\r\nPRIVMSG #bot :!seen nobody\r\nPRIVMSG #bot :!bnet");
				alice.WaitLine("Commands list:");
				alice.WaitLine("Locate <player> on Battle.net");
				alice.WaitLine("No player to whisper.");
				alice.WaitLine("nobody is unknown.");
				alice.WaitLine("QuasaBex is not connected to Battle.net.");
			}
		}
	}
}
