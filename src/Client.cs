/*
 * Base for a TCP chat client that is read on its own thread. Connect takes its settings from the
 * subclass and starts a background thread that opens the socket and reports failure or success
 * through the Event hooks. The thread then polls every 100 ms and passes readable data to
 * ReceiveData. A socket that is readable with no bytes available counts as closed by the peer.
 * Disconnect ends that loop through _stop, and text for the window goes through the form's Invoke
 * because it may come from the reading thread.
 */
using System;
using System.Threading;
using System.Drawing;
using System.Net.Sockets;

namespace QuasaBex
{
	public abstract class Client
	{
		protected Form1 _form;
		protected string _version;
		protected string _hostname;
		protected int _port;
		protected string _channel;
		protected bool _notifications;
		protected bool _broadcast_enabled;
		protected bool _stop = true;
		protected bool _ready;
		protected NetworkStream _ns;

		TcpClient _tcp;

		public Client(Form1 form, string version)
		{
			_form = form;
			_version = version;
		}

		public abstract bool LoadSettings();
		public abstract void ReceiveData();
		public abstract void SendData(string data);
		public abstract void EventOnConnect();
		public abstract void EventOnDisconnect(bool natural);
		public abstract void EventOnFailConnecting();

		public bool isConnected() { return !_stop && _ns != null; }
		public bool IsReady() { return _ready && isConnected(); }
		public string GetChannel() { return _channel; }

		public void Connect()
		{
			if (!LoadSettings()) return;
			// Until Run has the stream, isConnected stays false.
			_ns = null;
			_stop = false;
			Thread thread = new Thread(new ThreadStart(Run));
			thread.IsBackground = true;
			thread.Start();
		}

		void Run()
		{
			try
			{
				_tcp = new TcpClient(_hostname, _port);
				_ns = _tcp.GetStream();
			}
			catch
			{
				_stop = true;
				EventOnFailConnecting();
				return;
			}
			EventOnConnect();
			while (!_stop)
			{
				try
				{
					if (!_tcp.Client.Poll(100000, SelectMode.SelectRead)) continue;
					if (_tcp.Available == 0) Disconnect(false);
					else ReceiveData();
				}
				catch { Disconnect(false); }
			}
		}

		public void Disconnect(bool natural)
		{
			lock (this)
			{
				if (_stop) return;
				_stop = true;
				_ready = false;
			}
			if (_tcp != null) _tcp.Close();
			EventOnDisconnect(natural);
		}

		public void AppendText(string[] messages, Color[] colors, bool time, string box)
		{
			_form.Invoke(_form.AppendColoredText, new object[] { messages, colors, time, box });
		}
	}
}
