// Stand-in for BNCSutil (CD-key decoding, version check over the game files, NLS account logon), which no package serves.
// It computes its values from its inputs with SHA-1 instead of Battle.net's own algorithms.
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace BNCSutil
{
	public static class CheckRevision
	{
		public static uint GetExeInfo(string file, out string info)
		{
			info = "";
			if (!File.Exists(file)) return 0;
			FileInfo exe = new FileInfo(file);
			info = exe.Name + " " + exe.LastWriteTime.ToString("MM/dd/yy HH:mm:ss") + " " + exe.Length;
			return BitConverter.ToUInt32(Hash(Encoding.ASCII.GetBytes(info)), 0) | 1;
		}

		public static bool Compute(string formula, string mpq_name, string[] files, out uint checksum)
		{
			checksum = 0;
			MemoryStream data = new MemoryStream();
			byte[] text = Encoding.ASCII.GetBytes(formula + mpq_name);
			data.Write(text, 0, text.Length);
			foreach (string file in files)
			{
				if (!File.Exists(file)) return false;
				byte[] content = File.ReadAllBytes(file);
				data.Write(content, 0, content.Length);
			}
			checksum = BitConverter.ToUInt32(Hash(data.ToArray()), 0);
			return true;
		}

		internal static byte[] Hash(params byte[][] parts)
		{
			MemoryStream data = new MemoryStream();
			foreach (byte[] part in parts) data.Write(part, 0, part.Length);
			return SHA1.Create().ComputeHash(data.ToArray());
		}
	}

	public class CDKeyDecoder
	{
		public bool IsValid;
		public uint Product;
		public uint Value1;
		byte[] _private;

		public CDKeyDecoder(string key)
		{
			key = key.Replace("-", "").ToUpper();
			// Only 26-character keys pass in this stub. BNCSutil's decoder also accepts the
			// shorter key formats of older Battle.net products.
			IsValid = (key.Length == 26);
			foreach (char c in key) IsValid &= ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'));
			if (!IsValid) return;
			_private = CheckRevision.Hash(Encoding.ASCII.GetBytes(key));
			Product = _private[0];
			Value1 = BitConverter.ToUInt32(_private, 1);
		}

		public byte[] GetHash(uint client_token, uint server_token)
		{
			return CheckRevision.Hash(BitConverter.GetBytes(client_token), BitConverter.GetBytes(server_token), _private);
		}
	}

	public class NLS
	{
		public byte[] ClientKey = new byte[32];
		string _username;
		byte[] _password_hash;

		public NLS(string username, string password)
		{
			_username = username.ToUpper();
			_password_hash = CheckRevision.Hash(Encoding.ASCII.GetBytes(_username + ":" + password.ToLower()));
			new RNGCryptoServiceProvider().GetBytes(ClientKey);
		}

		public byte[] PasswordProof(byte[] client_key, byte[] salt, byte[] server_key)
		{
			return CheckRevision.Hash(Encoding.ASCII.GetBytes(_username), salt, client_key, server_key, _password_hash);
		}
	}
}
