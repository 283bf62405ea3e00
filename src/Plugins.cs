/*
 * Loads plugins from DLLs in a plugins folder beside the executable. Any exported type with a
 * GetPluginInfo method is built with the IRC and BNET clients and stored as instance, name and
 * info array. Events reach plugins by reflection: Call looks up a public method of the given name
 * on each plugin and invokes it with the arguments, skipping plugins that lack it. A command
 * counts as handled when any plugin returns true.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;

namespace QuasaBex
{
	internal static class Plugins
	{
		static ArrayList _plugins = new ArrayList();

		public static void LoadPlugins(ClientIRC irc, ClientBNET bnet)
		{
			// Starting a new list keeps a second load from duplicating entries.
			_plugins = new ArrayList();
			string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins");
			if (!Directory.Exists(folder)) return;
			foreach (string file in Directory.GetFiles(folder, "*.dll"))
				foreach (Type type in Assembly.LoadFrom(file).GetExportedTypes())
				{
					if (type.GetMethod("GetPluginInfo") == null) continue;
					// Each such type needs a public constructor taking the two clients in that
					// order.
					object plugin = Activator.CreateInstance(type, new object[] { irc, bnet });
					string[] info = (string[])type.GetMethod("GetPluginInfo").Invoke(plugin, null);
					// The name is the first info string, so GetPluginInfo must return at least one
					// element.
					_plugins.Add(new object[] { plugin, info[0], info });
				}
		}

		public static ArrayList GetPlugins() { return _plugins; }

		/// <summary>
		/// Names compare ignoring case, and an unknown name gives an empty array.
		/// </summary>
		public static string[] GetLoadedPluginInfo(string name)
		{
			foreach (object[] entry in _plugins)
				if (string.Compare((string)entry[1], name, true) == 0) return (string[])entry[2];
			return new string[0];
		}

		static bool Call(string method, params object[] args)
		{
			bool handled = false;
			foreach (object[] entry in _plugins)
			{
				// Lookup is by name only, so the plugin's parameters must fit args as passed.
				MethodInfo info = entry[0].GetType().GetMethod(method);
				if (info == null) continue;
				object result = info.Invoke(entry[0], args);
				// Non-bool results are ignored, and every plugin is still called after one has
				// handled the call.
				if (result is bool) handled |= (bool)result;
			}
			return handled;
		}

		public static bool IRC_ProcessCommands(string user, string command, string args) { return Call("IRC_ProcessCommands", user, command, args); }
		public static void IRC_EventOnConnect() { Call("IRC_EventOnConnect"); }
		public static void IRC_EventOnDisconnect() { Call("IRC_EventOnDisconnect"); }
		public static void IRC_EventOnFailConnecting() { Call("IRC_EventOnFailConnecting"); }
		public static void IRC_EventOnNames(string channel, string users_list) { Call("IRC_EventOnNames", channel, users_list); }
		public static void IRC_EventOnWhois(string user, string auth_name) { Call("IRC_EventOnWhois", user, auth_name); }
		public static void IRC_EventOnQuit(string user, string reason) { Call("IRC_EventOnQuit", user, reason); }
		public static void IRC_EventOnNick(string user, string new_nick) { Call("IRC_EventOnNick", user, new_nick); }
		public static void IRC_EventOnPart(string user, string channel) { Call("IRC_EventOnPart", user, channel); }
		public static void IRC_EventOnJoin(string user, string channel) { Call("IRC_EventOnJoin", user, channel); }
		public static void IRC_EventOnKick(string kicker, string channel, string kicked) { Call("IRC_EventOnKick", kicker, channel, kicked); }
		public static void IRC_EventOnEmote(string user, string channel, string message) { Call("IRC_EventOnEmote", user, channel, message); }
		public static void IRC_EventOnTalkChannel(string user, string channel, string message) { Call("IRC_EventOnTalkChannel", user, channel, message); }
	}
}
