using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace ValteMex.Sftp.Shared
{
	/// <summary>
	/// Logins allowed on the server. Each password is kept only as a random salt and its PBKDF2
	/// hash, both base64, joined by a colon.
	/// </summary>
	[DataContract(Namespace = "")]
	public sealed class SftpUsers
	{
		private const int SaltSize = 16;
		private const int HashSize = 32;
		private const int Iterations = 10000;

		[DataMember(Name = "Users")]
		private Dictionary<string, string> users = new Dictionary<string, string>();

		public int Count => users.Count;

		public ICollection GetUsernames()
		{
			return users.Keys;
		}

		/// <summary>
		/// Adds the login, or replaces its password when it is already listed.
		/// </summary>
		public void Add(string user, string password)
		{
			byte[] salt = new byte[SaltSize];
			using (var rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(salt);
			}
			users[user] = Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Hash(password, salt));
		}

		public void Remove(string user)
		{
			users.Remove(user);
		}

		public void Clear()
		{
			users.Clear();
		}

		public bool Validate(string login, string password)
		{
			if (login == null || password == null || !users.TryGetValue(login, out string stored))
			{
				return false;
			}
			string[] parts = stored.Split(':');
			return Convert.ToBase64String(Hash(password, Convert.FromBase64String(parts[0]))) == parts[1];
		}

		private static byte[] Hash(string password, byte[] salt)
		{
			using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, Iterations))
			{
				return pbkdf2.GetBytes(HashSize);
			}
		}
	}
}
