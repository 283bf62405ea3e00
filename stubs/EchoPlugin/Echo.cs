// Example plugin for QuasaBex, to try and test the plugin loader: it answers !echo <text> in the IRC channel.
using QuasaBex;

namespace EchoPlugin
{
	public class Echo
	{
		ClientIRC _socketIRC;
		string _channel;

		public Echo(ClientIRC irc, ClientBNET bnet)
		{
			_socketIRC = irc;
		}

		public string[] GetPluginInfo()
		{
			return new string[] { "Echo", "1.0", "QuasaBex", "", "says back what follows !echo" };
		}

		public void IRC_EventOnTalkChannel(string user, string channel, string message)
		{
			_channel = channel;
		}

		public bool IRC_ProcessCommands(string user, string command, string args)
		{
			if (command != "ECHO") return false;
			_socketIRC.SendDataSelf(user + " said on #" + _channel + ": " + args);
			return true;
		}
	}
}
