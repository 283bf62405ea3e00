/*
 * Shared fixtures for the tests. Setup writes QuasaBex.ini, starts the Battle.net test server, and
 * polls conditions. Window drives a real Form1 on one shared STA UI thread through Invoke. Irc is
 * a raw-socket IRC client that records every line with its arrival time. Tests run one at a time
 * because they share the ini file, the ports and the server processes.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Collections;
using System.Diagnostics;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuasaBex.Tests
{
	static class Setup
	{
		public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// Started by the static initializer the first time Setup is used. It is killed when the
		/// process exits or the domain unloads.
		/// </summary>
		static Process _server = StartServer(16112);

		public static void Settings(string channel, string perform = "", string user = "QuasaBex", string password = "secret",
			string key = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXYZ", string game = "game", int irc_port = 6667, int bnet_port = 16112)
		{
			// Overwrites the whole file, so each call resets every section. The secondary channel
			// is the channel name plus "b", and all four relay flags are on. The default key is 26
			// characters once its dashes are removed (5+5+5+5+6), so it passes the stub decoder.
			File.WriteAllText(Path.Combine(Folder, "QuasaBex.ini"), "[IRC]\nserver=127.0.0.1\nport=" + irc_port + "\nnickname=QuasaBex\nchannel=" + channel
				+ "\nsecondary_channel=" + channel + "b\nperform=" + perform + "\n[BNET]\nserver=127.0.0.1\nport=" + bnet_port + "\nusername=" + user
				+ "\npassword=" + password + "\nchannel=Lobby\ncdkey_roc=" + key + "\ngame_folder=" + game
				+ "\n[QuasaBex]\nIRCtoBNET=1\nBNETtoIRC=1\nnotificationsIRCtoBNET=1\nnotificationsBNETtoIRC=1\n");
		}

		public static Process StartServer(int port)
		{
			// Both accounts are given to the server as user:password, matching the defaults used
			// in Settings and in BnetTests.
			Process server = Process.Start("mono", Path.Combine(Folder, "BnetServer.exe") + " " + port + " QuasaBex:secret Other:pass");
			EventHandler kill = delegate { if (!server.HasExited) server.Kill(); };
			AppDomain.CurrentDomain.ProcessExit += kill;
			AppDomain.CurrentDomain.DomainUnload += kill;
			// The server counts as up once a TCP connect to its port succeeds.
			Wait(delegate { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch { return false; } }, "server on " + port);
			return server;
		}

		public static void Wait(Func<bool> condition, string what)
		{
			// Polls every 50 ms, at most 400 times (about 20 seconds). The final assert re-checks,
			// so a condition that becomes true on the last sleep still passes.
			for (int i = 0; i < 400 && !condition(); i++) Thread.Sleep(50);
			Assert.True(condition(), "timed out waiting for " + what);
		}
	}

	// QuasaBex main windows, all on one UI thread, as Mono's Windows Forms wants them.
	class Window : IDisposable
	{
		/// <summary>
		/// A hidden control whose handle ties the UI thread. Each Form1 is created through it, so
		/// every form and its Invoke calls run on that one thread.
		/// </summary>
		static Control _ui;
		public Form1 Form;

		public Window()
		{
			if (_ui == null)
			{
				// Reading Handle forces the handle to be created on this thread. Application.Run
				// with no form keeps the loop alive for later windows.
				Thread thread = new Thread(delegate () { Control ui = new Control(); ui.Handle.ToString(); _ui = ui; Application.Run(); });
				thread.SetApartmentState(ApartmentState.STA);
				thread.IsBackground = true;
				thread.Start();
				Setup.Wait(delegate { return _ui != null; }, "the UI thread");
			}
			Form = (Form1)_ui.Invoke(new Func<Form1>(delegate { Form1 form = new Form1(); form.Show(); return form; }));
		}

		/// <summary>
		/// Invoke blocks until the delegate has run on the UI thread and returns its result.
		/// </summary>
		T On<T>(Func<T> action) { return (T)Form.Invoke(action); }
		/// <summary>
		/// Searches child controls recursively. A missing name throws instead of returning null.
		/// </summary>
		Control Find(string name) { return Form.Controls.Find(name, true)[0]; }

		public string Text(string name) { return On(delegate { return Find(name).Text; }); }
		public string Pane(string side) { return Text("richTextBox" + side + "_CHANNEL"); }
		public string Users(string side) { return On(delegate { return string.Join(" ", new ArrayList(((ListBox)Find("list" + side + "_USERS")).Items).ToArray()); }); }
		public void Click(string side) { On(delegate { ((Button)Find("button" + side + "_CONNECT")).PerformClick(); return 0; }); }

		public void Type(string side, string text)
		{
			On(delegate
			{
				TextBox input = (TextBox)Find("textBox" + side + "_INPUT");
				input.Text = text;
				// Calls the protected OnKeyDown with Enter through reflection, so the form's key
				// handler sends the text as if it were typed.
				typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(input, new object[] { new KeyEventArgs(Keys.Enter) });
				return 0;
			});
		}

		public void WaitPane(string side, string text) { Setup.Wait(delegate { return Pane(side).Contains(text); }, text); }
		/// <summary>
		/// Padding with spaces matches whole names only, so "Bob" is not found inside "Bobby".
		/// </summary>
		public void WaitUsers(string side, string user) { Setup.Wait(delegate { return (" " + Users(side) + " ").Contains(" " + user + " "); }, user); }

		// The bridge joined to IRC, op in its secondary channel once both names lists are in.
		public static Window Bridge(string channel, int bnet_port = 16112)
		{
			Setup.Settings(channel, bnet_port: bnet_port);
			Window window = new Window().Connect("IRC", "Connected to");
			// "@QuasaBex" means the bridge shows as op, which needs the names list to be in.
			window.WaitUsers("IRC", "@QuasaBex");
			return window;
		}

		public Window Connect(string side, string done)
		{
			Click(side);
			WaitPane(side, done);
			return this;
		}

		/// <summary>
		/// Only the form closes. The UI thread stays for later windows.
		/// </summary>
		public void Dispose() { On(delegate { Form.Close(); return 0; }); }
	}

	// A second IRC user, talking to ngircd over a plain socket.
	class Irc : IDisposable
	{
		TcpClient _tcp = new TcpClient("127.0.0.1", 6667);
		ArrayList _lines = new ArrayList();
		ArrayList _times = new ArrayList();

		public Irc(string nick, params string[] channels)
		{
			// The reader thread stores each line until the socket closes. The read exception on
			// close is swallowed.
			new Thread(Read) { IsBackground = true }.Start();
			Send("NICK " + nick + "\r\nUSER " + nick + " 0 * :" + nick);
			// 376 ends the welcome message and 366 ends a channel's names list, so registration
			// and each join are done before the constructor returns.
			WaitLine(" 376 ");
			foreach (string channel in channels)
			{
				Send("JOIN #" + channel);
				WaitLine(" 366 " + nick + " #" + channel);
			}
		}

		void Read()
		{
			StreamReader reader = new StreamReader(_tcp.GetStream(), Encoding.UTF8);
			try
			{
				for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
					lock (_lines) { _lines.Add(line); _times.Add(DateTime.Now); }
			}
			catch {}
		}

		public void Send(string line)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(line + "\r\n");
			_tcp.GetStream().Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Lines are never removed, so a later call can match the same line again. The arrival time
		/// returned is used to measure send spacing.
		/// </summary>
		public DateTime WaitLine(string text)
		{
			int index = -1;
			Setup.Wait(delegate { lock (_lines) index = _lines.IndexOf(Find(text)); return index >= 0; }, text);
			lock (_lines) return (DateTime)_times[index];
		}

		string Find(string text)
		{
			foreach (string line in _lines) if (line.Contains(text)) return line;
			return null;
		}

		public void Dispose() { _tcp.Close(); }
	}
}
