/*
 * Main window with one pane per client, IRC on the left and BNET on the right. Each pane's
 * controls are named from its side, so later code looks them up by name. The clients reach the
 * window through the public delegate fields on the UI thread, as Client.AppendText does with
 * AppendColoredText. A one-minute timer checks the IRC link, and closing the window quits IRC and
 * disconnects both clients.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuasaBex
{
	public class Form1 : Form
	{
		public delegate bool TreeviewEditDelegate(string action, string[] users, string list);
		public delegate void DisconnectDelegate(bool natural);
		public delegate void AppendTextDelegate(string[] messages, Color[] colors, bool time, string box);

		public TreeviewEditDelegate TreeviewEdit;
		public AppendTextDelegate AppendColoredText;
		public MethodInvoker OnConnectIRC, OnJoinChannelIRC, OnConnectBNET, OnJoinChannelBNET;
		public DisconnectDelegate OnDisconnectIRC, OnDisconnectBNET;

		ClientIRC _clientIRC;
		ClientBNET _clientBNET;
		Timer _ping_timer = new Timer();

		public Form1()
		{
			Text = "QuasaBex";
			Size = new Size(1000, 600);
			SplitContainer split = new SplitContainer();
			split.Dock = DockStyle.Fill;
			Controls.Add(split);
			split.SplitterDistance = ClientSize.Width / 2;
			AddPane(split.Panel1, "IRC", new EventHandler(ButtonIRC_Click), new KeyEventHandler(TextBoxIRC_KeyDown));
			AddPane(split.Panel2, "BNET", new EventHandler(ButtonBNET_Click), new KeyEventHandler(TextBoxBNET_KeyDown));

			TreeviewEdit = new TreeviewEditDelegate(EditUsersList);
			AppendColoredText = new AppendTextDelegate(AppendTextBox);
			OnConnectIRC = delegate { SetConnected("IRC", true); };
			OnDisconnectIRC = delegate(bool natural) { SetConnected("IRC", false); };
			OnJoinChannelIRC = delegate { Find("textBoxIRC_INPUT").Enabled = true; };
			OnConnectBNET = delegate { SetConnected("BNET", true); };
			OnDisconnectBNET = delegate(bool natural) { SetConnected("BNET", false); };
			OnJoinChannelBNET = delegate { Find("textBoxBNET_INPUT").Enabled = true; };

			// The two clients get references to each other before plugins load, so plugins receive
			// them already linked.
			_clientIRC = new ClientIRC(this, Application.ProductVersion);
			_clientBNET = new ClientBNET(this, Application.ProductVersion);
			_clientIRC.SetBNETClient(_clientBNET);
			_clientBNET.SetIRCClient(_clientIRC);
			Plugins.LoadPlugins(_clientIRC, _clientBNET);

			_ping_timer.Interval = 60000;
			_ping_timer.Tick += new EventHandler(PingTimer_Tick);
			_ping_timer.Start();
			FormClosing += new FormClosingEventHandler(Form1_FormClosing);
		}

		void AddPane(Control parent, string side, EventHandler click, KeyEventHandler key_down)
		{
			RichTextBox channel = new RichTextBox();
			channel.Name = "richTextBox" + side + "_CHANNEL";
			channel.Dock = DockStyle.Fill;
			channel.ReadOnly = true;
			channel.BackColor = Color.White;
			ListBox users = new ListBox();
			users.Name = "list" + side + "_USERS";
			users.Dock = DockStyle.Right;
			users.Width = 130;
			TextBox input = new TextBox();
			input.Name = "textBox" + side + "_INPUT";
			input.Dock = DockStyle.Bottom;
			input.Enabled = false;
			input.KeyDown += key_down;
			Button button = new Button();
			button.Name = "button" + side + "_CONNECT";
			button.Dock = DockStyle.Top;
			button.Text = "Connect " + side;
			button.Click += click;
			parent.Controls.AddRange(new Control[] { channel, users, input, button });
		}

		/// <summary>
		/// Searches all nested controls. An unknown name throws, because element 0 of an empty
		/// result is read.
		/// </summary>
		Control Find(string name)
		{
			return Controls.Find(name, true)[0];
		}

		/// <summary>
		/// On connect only the button text changes, and the input box waits for the join-channel
		/// delegate. A disconnect disables the input box and empties the user list.
		/// </summary>
		void SetConnected(string side, bool connected)
		{
			Find("button" + side + "_CONNECT").Text = (connected ? "Disconnect " : "Connect ") + side;
			if (connected) return;
			Find("textBox" + side + "_INPUT").Enabled = false;
			((ListBox)Find("list" + side + "_USERS")).Items.Clear();
		}

		void ButtonIRC_Click(object sender, EventArgs e)
		{
			if (!_clientIRC.isConnected()) { _clientIRC.Connect(); return; }
			_clientIRC.Quit();
			_clientIRC.Disconnect(true);
		}

		void ButtonBNET_Click(object sender, EventArgs e)
		{
			if (_clientBNET.isConnected()) _clientBNET.Disconnect(true);
			else _clientBNET.Connect();
		}

		void TextBoxIRC_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode != Keys.Enter) return;
			_clientIRC.SendDataSelf(((TextBox)sender).Text);
			((TextBox)sender).Clear();
		}

		void TextBoxBNET_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode != Keys.Enter) return;
			_clientBNET.SendDataSelf(((TextBox)sender).Text);
			((TextBox)sender).Clear();
		}

		/// <summary>
		/// Every 60 s: if GotPong is true another Ping goes out, otherwise the IRC connection is
		/// dropped with natural false.
		/// </summary>
		void PingTimer_Tick(object sender, EventArgs e)
		{
			if (!_clientIRC.isConnected()) return;
			if (_clientIRC.GotPong()) _clientIRC.Ping();
			else _clientIRC.Disconnect(false);
		}

		void Form1_FormClosing(object sender, FormClosingEventArgs e)
		{
			_clientIRC.Quit();
			_clientIRC.Disconnect(true);
			_clientBNET.Disconnect(true);
		}

		/// <summary>
		/// messages and colors are parallel, so colors needs at least as many entries. Each piece
		/// gets its colour from the selection being moved to the end before it is appended. With
		/// time set, the stamp is written into the caller's messages[0], turning "nick: " into
		/// "[HH:mm:ss] nick: ".
		/// </summary>
		void AppendTextBox(string[] messages, Color[] colors, bool time, string box)
		{
			RichTextBox text = (RichTextBox)Find(box);
			if (time) messages[0] = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + messages[0];
			for (int i = 0; i < messages.Length; i++)
			{
				text.SelectionStart = text.TextLength;
				text.SelectionColor = colors[i];
				text.AppendText(messages[i]);
			}
			text.AppendText("\n");
			text.ScrollToCaret();
		}

		/// <summary>
		/// The action is cut at its last underscore, so "add_all_X" picks add_all and
		/// "in_channel_X" picks in_channel; an action with no underscore throws. users[0] is read
		/// for every action, even clear. Only in_channel returns a real answer; all other and
		/// unknown actions return true.
		/// </summary>
		bool EditUsersList(string action, string[] users, string list)
		{
			ListBox box = (ListBox)Find(list);
			int index = FindUser(box, users[0]);
			switch (action.Substring(0, action.LastIndexOf('_')))
			{
				case "add":
				case "add_all":
					foreach (string user in users)
					{
						if (user == "") continue;
						int found = FindUser(box, user);
						// A listed name is replaced rather than added again, so a changed @ or +
						// prefix updates in place.
						if (found >= 0) box.Items[found] = user;
						else box.Items.Add(user);
					}
					break;
				case "remove":
					if (index >= 0) box.Items.RemoveAt(index);
					break;
				case "change":
					if (index < 0) break;
					string item = (string)box.Items[index];
					// Keeps the stored prefix and swaps the name: item "@old" with users {"old",
					// "new"} keeps 4 - 3 = 1 char and becomes "@new".
					box.Items[index] = item.Substring(0, item.Length - users[0].Length) + users[1];
					break;
				case "clear":
					box.Items.Clear();
					break;
				case "in_channel":
					return index >= 0;
			}
			return true;
		}

		/// <summary>
		/// Matches ignoring leading @ and + on both sides, case-sensitively, and gives the first
		/// index or -1.
		/// </summary>
		int FindUser(ListBox box, string user)
		{
			user = user.TrimStart('@', '+');
			for (int i = 0; i < box.Items.Count; i++)
				if (((string)box.Items[i]).TrimStart('@', '+') == user) return i;
			return -1;
		}
	}
}
