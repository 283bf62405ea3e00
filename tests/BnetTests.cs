/*
 * End-to-end tests of the Battle.net side. Each test builds a bridge window already on IRC, logs
 * it on to the local test server, and checks both the BNET pane and what a raw IRC client
 * receives. A second window logged on as Other plays the other Battle.net user. The last test runs
 * its own server on port 16113, so killing it leaves the shared 16112 server for the other tests.
 */
using System;
using Xunit;

namespace QuasaBex.Tests
{
	public class BnetTests
	{
		static Window Bridge(string channel, int bnet_port = 16112)
		{
			// The join text appears on the channel event, before show-user events fill the list.
			// So the test also waits for its own name.
			Window window = Window.Bridge(channel, bnet_port).Connect("BNET", "Joined channel Lobby");
			window.WaitUsers("BNET", "QuasaBex");
			return window;
		}

		static Window Other(string channel, int bnet_port = 16112)
		{
			// Rewrites the ini file so the new window logs on as Other, with the same IRC settings
			// Bridge used.
			Setup.Settings(channel, user: "Other", password: "pass", bnet_port: bnet_port);
			return new Window().Connect("BNET", "Joined channel Lobby");
		}

		[Fact]
		public void LogonEntersTheChannelAndTellsIrc()
		{
			using (Irc alice = new Irc("Alice", "logon"))
			using (Window window = Bridge("logon"))
			{
				Assert.Contains("Version and CD-keys accepted", window.Pane("BNET"));
				Assert.Contains("Logged on as QuasaBex", window.Pane("BNET"));
				alice.WaitLine("QuasaBex is now broadcasting Battle.net \u0002Lobby\u0002 channel.");
			}
		}

		static void Fails(Window window, string message)
		{
			window.Connect("BNET", message);
			// Waits for the button to read "Connect BNET" again, so each disconnect finishes
			// before the next Settings call rewrites the file.
			Setup.Wait(delegate { return window.Text("buttonBNET_CONNECT") == "Connect BNET"; }, "disconnected");
		}

		[Fact]
		public void LogonFailuresShowTheirCodeAndDisconnect()
		{
			using (Window window = new Window())
			{
				// Each settings change breaks one logon step. A wrong password fails at 0x54 with
				// status 2. An unknown user fails at 0x53 with status 1. Key "ABC" fails the
				// decoder's length check. A missing game folder makes GetExeInfo return 0.
				Setup.Settings("fail", password: "wrong");
				Fails(window, "wrong password (0x54-02)");
				Setup.Settings("fail", user: "Nobody");
				Fails(window, "account doesn't exist (0x53-01)");
				Setup.Settings("fail", key: "ABC");
				Fails(window, "unable to initialize decoder (0x50-3)");
				Setup.Settings("fail", game: "nowhere");
				Fails(window, "unable to get exe file info (0x50-4)");
				window.WaitPane("BNET", "Disconnected from 127.0.0.1");
				// After a disconnect the BNET user list is empty.
				Assert.Equal("", window.Users("BNET"));
			}
		}

		[Fact]
		public void BattleNetChatReachesIrc()
		{
			using (Irc alice = new Irc("Alice", "tobnet"))
			using (Window window = Bridge("tobnet"))
			{
				using (Window other = Other("tobnet"))
				{
					alice.WaitLine("Other\u00033 has joined Lobby");
					window.WaitUsers("BNET", "Other");
					// The accented text crosses the code-page and accent conversion in both
					// directions before reaching IRC.
					other.Type("BNET", "héllo é");
					other.Type("BNET", "/me waves");
					other.Type("BNET", "/w QuasaBex psst");
					alice.WaitLine("Other: \u000314héllo é");
					alice.WaitLine("Other waves");
					alice.WaitLine("From Other: \u000314psst");
					window.WaitPane("BNET", "From Other: psst");
					// Utils is reached through reflection, so the test needs no compile-time
					// access to the type.
					Type utils = typeof(Form1).Assembly.GetType("QuasaBex.Utils");
					Assert.Equal("Élan é", utils.GetMethod("unconvertAccents").Invoke(null, new object[] { utils.GetMethod("convertAccents").Invoke(null, new object[] { "Élan é" }) }));
				}
				// Disposing Other's window ends its session, which should reach IRC as a leave
				// notification.
				alice.WaitLine("Other\u00033 has left Lobby");
			}
		}

		[Fact]
		public void IrcChatReachesBattleNet()
		{
			using (Irc alice = new Irc("Alice", "toirc"))
			using (Window window = Bridge("toirc"))
			using (Window other = Other("toirc"))
			{
				alice.Send("PRIVMSG #toirc :hi bnet é\r\nPRIVMSG #toirc :\u0001ACTION waves\u0001");
				other.WaitPane("BNET", "<QuasaBex> [irc] <Alice> hi bnet é");
				other.WaitPane("BNET", "<QuasaBex> [irc] * Alice waves");
				// Carol joins in the constructor and then parts, so both notifications must
				// arrive.
				using (Irc carol = new Irc("Carol", "toirc")) carol.Send("PART #toirc");
				other.WaitPane("BNET", "[irc] Carol has joined #toirc");
				other.WaitPane("BNET", "[irc] Carol has left #toirc");
				using (Irc dave = new Irc("Dave", "toirc")) dave.Send("QUIT :bye");
				// Only the start of the quit line is matched, because the reason may come back
				// wrapped.
				other.WaitPane("BNET", "[irc] Dave has quit IRC (");
			}
		}

		[Fact]
		public void IrcCommandsReachBattleNet()
		{
			using (Irc alice = new Irc("Alice", "cmds"))
			using (Window window = Bridge("cmds"))
			using (Window other = Other("cmds"))
			{
				window.WaitUsers("BNET", "Other");
				alice.Send("PRIVMSG #cmds :!bnet\r\nPRIVMSG #cmds :!seen\r\nPRIVMSG #cmds :!seen Other\r\nPRIVMSG #cmds :!where Other");
				alice.WaitLine("Currently, 2 players on Battle.net \u0002Lobby\u0002 channel:");
				// The !bnet answer lists _users in arrival order, the bridge first. The !seen
				// answer that follows is most recent first, so Other comes first there.
				alice.WaitLine("NOTICE Alice :\u000312 QuasaBex, Other");
				alice.WaitLine("NOTICE Alice :\u000312 Other, QuasaBex");
				alice.WaitLine("Other, seen ");
				alice.WaitLine("Other is using Warcraft III in the channel Lobby.");
				alice.Send("PRIVMSG #cmds :!w Other hey");
				other.WaitPane("BNET", "From QuasaBex: [irc] From Alice: hey");
				other.Type("BNET", "/w QuasaBex yo");
				window.WaitPane("BNET", "From Other: yo");
				// !r goes to Other because Other's whisper just before set the last whisperer.
				alice.Send("PRIVMSG #cmds :!r back");
				other.WaitPane("BNET", "From QuasaBex: [irc] From Alice: back");
			}
		}

		[Fact]
		public void TypedTextReachesBattleNetAndLosingTheServerTellsIrc()
		{
			// A separate server on 16113, so killing it leaves the shared one untouched.
			System.Diagnostics.Process server = Setup.StartServer(16113);
			using (Irc alice = new Irc("Alice", "lost"))
			using (Window window = Bridge("lost", 16113))
			using (Window other = Other("lost", 16113))
			{
				window.WaitUsers("BNET", "Other");
				window.Type("BNET", "hello from the bridge");
				other.WaitPane("BNET", "<QuasaBex> hello from the bridge");
				server.Kill();
				alice.WaitLine("QuasaBex has been disconnected from Battle.net. Broadcast is now interrupted.");
			}
		}
	}
}
