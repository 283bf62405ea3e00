/*
 * Checks plugin loading. With no plugins folder, !plugins reports none. After EchoPlugin.dll is
 * copied into plugins, a new bridge lists it, describes it, reports unknown names, and routes
 * !echo to the plugin.
 */
using System.IO;
using Xunit;

namespace QuasaBex.Tests
{
	public class PluginTests
	{
		[Fact]
		public void PluginsAreListedDescribedAndAnswerTheirCommand()
		{
			string folder = Path.Combine(Setup.Folder, "plugins");
			// Removes any folder left by an earlier run, so the first bridge starts with no
			// plugins.
			if (Directory.Exists(folder)) Directory.Delete(folder, true);
			using (Irc alice = new Irc("Alice", "plug"))
			{
				using (Window window = Window.Bridge("plug"))
				{
					alice.Send("PRIVMSG #plug :!plugins");
					alice.WaitLine("QuasaBex is running no plugins.");
				}
				Directory.CreateDirectory(folder);
				// Copied before the second bridge is created, so that window finds the plugin.
				File.Copy(Path.Combine(Setup.Folder, "EchoPlugin.dll"), Path.Combine(folder, "EchoPlugin.dll"));
				using (Window window = Window.Bridge("plug").Connect("BNET", "Joined channel Lobby"))
				{
					alice.WaitLine("is now broadcasting Battle.net");
					alice.Send("PRIVMSG #plug :!plugins\r\nPRIVMSG #plug :!plugin Echo\r\nPRIVMSG #plug :!plugin nothing\r\nPRIVMSG #plug :!echo ping");
					alice.WaitLine("QuasaBex is running plugins: Echo (");
					alice.WaitLine("Echo information: says back what follows !echo");
					alice.WaitLine("No nothing plugin found.");
					alice.WaitLine("PRIVMSG #plug :Alice said on #plug: ping");
					window.Type("IRC", "!echo pong");
					alice.WaitLine("PRIVMSG #plug :QuasaBex said on #plug: pong");
					// A command typed in the IRC box is handled by the plugin and does not reach
					// Battle.net.
					Assert.DoesNotContain("!echo", window.Pane("BNET"));
				}
				Directory.Delete(folder, true);
			}
		}
	}
}
