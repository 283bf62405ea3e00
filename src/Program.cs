/*
 * Starts the message loop with a new Form1 as main window.
 */
using System;
using System.Windows.Forms;

namespace QuasaBex
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new Form1());
		}
	}
}
