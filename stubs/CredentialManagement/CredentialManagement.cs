// Stand-in for CredentialManagement, the .NET wrapper over the Windows credential store (no package
// serves it). It keeps one credential per target on this machine: a small file per target in the
// folder named by the environment variable CREDENTIAL_STORE_DIR, else in
// <application data>/CredentialStore (~/.config/CredentialStore under Mono). Files, and a folder it
// makes itself, are made readable by their owner only where the platform allows it. Session
// credentials are kept in memory for the life of the process, as a logon session would. Targets
// are case-insensitive, as on Windows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace CredentialManagement
{
	public enum PersistanceType
	{
		Session = 1,
		LocalComputer = 2,
		Enterprise = 3
	}

	public class Credential
	{
		private static readonly Dictionary<string, string[]> sessionStore = new Dictionary<string, string[]>();
		private static readonly object storeLock = new object();

		private string username = "";
		private string password = "";

		public Credential()
		{
			PersistanceType = PersistanceType.LocalComputer;
		}

		public string Target { get; set; }

		public string Username
		{
			get { return username; }
			set { username = value ?? ""; }
		}

		public string Password
		{
			get { return password; }
			set { password = value ?? ""; }
		}

		public PersistanceType PersistanceType { get; set; }

		/// <summary>
		/// Reads the credential stored for Target. False when none is stored (or it can't be read);
		/// Username and Password are then "".
		/// </summary>
		public bool Load()
		{
			Username = "";
			Password = "";
			if (string.IsNullOrEmpty(Target))
				return false;

			string key = Key(Target);
			lock (storeLock)
			{
				string[] entry;
				if (sessionStore.TryGetValue(key, out entry))
				{
					Username = entry[0];
					Password = entry[1];
					PersistanceType = PersistanceType.Session;
					return true;
				}

				string file = FilePath(key);
				if (!File.Exists(file))
					return false;
				try
				{
					string user = null, pwd = null;
					PersistanceType type = PersistanceType.LocalComputer;
					foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
					{
						int eq = line.IndexOf('=');
						if (eq < 0)
							continue;
						string name = line.Substring(0, eq);
						string value = line.Substring(eq + 1);
						if (name == "type")
							type = (PersistanceType)Enum.Parse(typeof(PersistanceType), value);
						else if (name == "username")
							user = Decode(value);
						else if (name == "password")
							pwd = Decode(value);
					}
					if (user == null || pwd == null)
						return false;
					Username = user;
					Password = pwd;
					PersistanceType = type;
					return true;
				}
				catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException || e is ArgumentException)
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Stores Username and Password for Target, replacing what was stored before. False when
		/// Target is empty; a store that can't be written throws.
		/// </summary>
		public bool Save()
		{
			if (string.IsNullOrEmpty(Target))
				return false;

			string key = Key(Target);
			lock (storeLock)
			{
				string file = FilePath(key);
				if (PersistanceType == PersistanceType.Session)
				{
					sessionStore[key] = new string[] { Username, Password };
					if (File.Exists(file))
						File.Delete(file);
					return true;
				}

				sessionStore.Remove(key);
				string dir = Path.GetDirectoryName(file);
				if (!Directory.Exists(dir))
				{
					Directory.CreateDirectory(dir);
					OwnerOnly(dir, 0x1C0); // 0700, only for a folder made here
				}

				string temp = file + ".tmp";
				using (FileStream fs = new FileStream(temp, FileMode.Create, FileAccess.Write))
				{
					OwnerOnly(temp, 0x180); // 0600, before anything is written
					using (StreamWriter w = new StreamWriter(fs, new UTF8Encoding(false)))
					{
						w.Write("type=" + PersistanceType + "\n");
						w.Write("username=" + Encode(Username) + "\n");
						w.Write("password=" + Encode(Password) + "\n");
					}
				}
				if (File.Exists(file))
					File.Replace(temp, file, null);
				else
					File.Move(temp, file);
				return true;
			}
		}

		private static string StoreDirectory()
		{
			string dir = Environment.GetEnvironmentVariable("CREDENTIAL_STORE_DIR");
			if (!string.IsNullOrEmpty(dir))
				return dir;
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CredentialStore");
		}

		private static string Key(string target)
		{
			return target.ToLowerInvariant();
		}

		/// <summary>
		/// One file per target; letters, digits and '-' are kept, every other byte of the UTF-8
		/// name is written as _XX, so any target gives a plain file name inside the store.
		/// </summary>
		private static string FilePath(string key)
		{
			StringBuilder name = new StringBuilder();
			foreach (byte b in Encoding.UTF8.GetBytes(key))
			{
				char c = (char)b;
				if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')
					name.Append(c);
				else
					name.Append('_').Append(b.ToString("x2"));
			}
			return Path.Combine(StoreDirectory(), name + ".cred");
		}

		private static string Encode(string s)
		{
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
		}

		private static string Decode(string s)
		{
			return Encoding.UTF8.GetString(Convert.FromBase64String(s));
		}

		[DllImport("libc", EntryPoint = "chmod", SetLastError = true)]
		private static extern int chmod(string path, uint mode);

		/// <summary>
		/// Restricts a path to its owner on Unix. Elsewhere (no libc) the folder's own access
		/// rules apply.
		/// </summary>
		private static void OwnerOnly(string path, uint mode)
		{
			if (Environment.OSVersion.Platform != PlatformID.Unix)
				return;
			try
			{
				chmod(path, mode);
			}
			catch (DllNotFoundException)
			{
			}
			catch (EntryPointNotFoundException)
			{
			}
		}
	}
}
