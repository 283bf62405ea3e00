/*
 * Reads and writes key=value pairs in QuasaBex.ini beside the executable. Every call reads the
 * whole file again, and every write rewrites it whole, with a lock on the path string keeping
 * callers in turn. Section and key matching ignores case and surrounding spaces.
 */
using System;
using System.IO;
using System.Collections;

namespace QuasaBex
{
	internal static class IniFile
	{
		static string _path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuasaBex.ini");

		public static string IniReadValue(string section, string key)
		{
			lock (_path)
			{
				ArrayList lines = ReadLines();
				int index = FindKey(lines, section, key);
				// A missing file, section or key all give an empty string.
				if (index < 0) return "";
				string line = (string)lines[index];
				return line.Substring(line.IndexOf('=') + 1).Trim();
			}
		}

		public static void IniWriteValue(string section, string key, string value)
		{
			lock (_path)
			{
				ArrayList lines = ReadLines();
				int index = FindKey(lines, section, key);
				if (index >= 0) lines[index] = key + "=" + value;
				else
				{
					// Unlike FindKey, this lookup needs an exact, untrimmed header, or a new
					// section is appended at the end.
					index = lines.IndexOf("[" + section + "]");
					if (index < 0) { lines.Add("[" + section + "]"); index = lines.Count - 1; }
					// The new key goes directly below the section header.
					lines.Insert(index + 1, key + "=" + value);
				}
				File.WriteAllLines(_path, (string[])lines.ToArray(typeof(string)));
			}
		}

		static ArrayList ReadLines()
		{
			if (!File.Exists(_path)) return new ArrayList();
			return new ArrayList(File.ReadAllLines(_path));
		}

		static int FindKey(ArrayList lines, string section, string key)
		{
			bool in_section = false;
			for (int i = 0; i < lines.Count; i++)
			{
				string line = ((string)lines[i]).Trim();
				int pos = line.IndexOf('=');
				// A header line switches in_section, so keys above the first header are never
				// found.
				if (line.StartsWith("[")) in_section = (string.Compare(line, "[" + section + "]", true) == 0);
				else if (in_section && pos > 0 && string.Compare(line.Substring(0, pos).Trim(), key, true) == 0) return i;
			}
			return -1;
		}
	}
}
