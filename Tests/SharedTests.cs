/*
 * Round-trip tests for the settings shared by the tray and the service: SftpServerSettings writes
 * a file and SettingsProvider reads it back, including a missing or unparsable file, address-list
 * validation and user password checks. The first test works on the real settings file and restores
 * it in finally, while the second points SettingsProvider at a throwaway temp file through
 * TempConstants.
 */
using System;
using System.IO;
using ValteMex.Sftp.Shared;
using Xunit;

namespace ValteMex.Sftp.Tests
{
	public class SharedTests
	{
		/// <summary>
		/// Lets SettingsProvider read whatever file Path names; SettingsFilename follows Path, so
		/// the two always agree.
		/// </summary>
		internal sealed class TempConstants : ISftpConstants
		{
			public string Path;
			public TimeSpan SettingsReloadWait => TimeSpan.FromSeconds(1);
			public string GetFullPathToSettings() => Path;
			public string PrivateKeyFilenameRsa => "sftp.rsa";
			public string PrivateKeyFilenameDsa => "sftp.dsa";
			public string PrivateKeyFilenameEcdsa => "sftp.ecdsa";
			public string SettingsFilename => System.IO.Path.GetFileName(Path);
		}

		/// <summary>
		/// Counts Error calls so a test can check that one bad file is logged exactly once; Info
		/// output is dropped.
		/// </summary>
		internal sealed class ListLogger : IScpServerLogger
		{
			public int Errors;
			public void Error(string msg, Exception exception) => Errors++;
			public void Info(string msg) { }
		}

		[Fact]
		public void SettingsWrittenByTheTrayAreReadByTheService()
		{
			string path = SftpConstants.GetFullPathToSettings();
			// A null backup means no settings file existed, so finally deletes the test's file
			// instead of restoring one.
			string backup = File.Exists(path) ? File.ReadAllText(path) : null;
			try
			{
				var users = new SftpUsers();
				users.Add("alice", "secret");
				var written = new SftpServerSettings
				{
					AllowedOps = AllowedOperationFlags.Download | AllowedOperationFlags.CreateDirectory,
					AllowScp = false,
					AllowFileOverwrite = true,
					ClientAliveInterval = 30,
					BindingAddresses = new[] { "127.0.0.1", "10.0.0.0/8" },
					PortNumber = 2222,
					RootDirectory = "/srv/sftp",
					Users = users
				};
				SftpServerSettings.WriteSettings(written);
				// The password must not appear as plain text in the written file.
				Assert.DoesNotContain("secret", File.ReadAllText(path));

				// SftpConstantsWrapper points the provider at the same real file WriteSettings
				// just wrote.
				var read = new SettingsProvider(new SftpConstantsWrapper(), new ListLogger()).ReadSettings();
				Assert.Equal(written.AllowedOps, read.AllowedOps);
				Assert.False(read.AllowScp);
				// AllowSftp was never set on the written settings, yet the test expects it to read
				// back as true.
				Assert.True(read.AllowSftp);
				Assert.True(read.AllowFileOverwrite);
				Assert.Equal(30, read.ClientAliveInterval);
				Assert.Equal(written.BindingAddresses, read.BindingAddresses);
				Assert.Equal(2222, read.PortNumber);
				Assert.Equal("/srv/sftp", read.RootDirectory);
				Assert.True(read.Users.Validate("alice", "secret"));
				// The static ReadSettings and the provider must give the same result for the same
				// file.
				Assert.Equal(read.AllowedOps, SftpServerSettings.ReadSettings().AllowedOps);
			}
			finally
			{
				if (backup == null) File.Delete(path); else File.WriteAllText(path, backup);
			}
		}

		[Fact]
		public void MissingFileGivesDefaultsAndBadFileIsLoggedAndRethrown()
		{
			var constants = new TempConstants { Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".xml") };
			var logger = new ListLogger();
			var provider = new SettingsProvider(constants, logger);
			// The temp file does not exist yet, so the test expects defaults, with port 22.
			Assert.Equal(22, provider.ReadSettings().PortNumber);

			// Truncated XML whose port is not a number: reading must log one error and rethrow
			// FormatException.
			File.WriteAllText(constants.Path, "<SftpServerSettings><PortNumber>not a number");
			try
			{
				Assert.Throws<FormatException>(() => provider.ReadSettings());
				Assert.Equal(1, logger.Errors);
			}
			finally
			{
				File.Delete(constants.Path);
			}
		}

		[Fact]
		public void ValidateAddressesAcceptsAddressesAndSubnetsOnly()
		{
			Assert.True(SftpServerSettings.ValidateAddresses(new[] { "0.0.0.0", "::", "192.168.1.0/24", "fe80::/64" }));
			// One bad entry fails the whole list, a /33 prefix exceeds IPv4's 32 bits, and an
			// empty list is rejected.
			Assert.False(SftpServerSettings.ValidateAddresses(new[] { "127.0.0.1", "not-an-ip" }));
			Assert.False(SftpServerSettings.ValidateAddresses(new[] { "10.0.0.0/33" }));
			Assert.False(SftpServerSettings.ValidateAddresses(new string[0]));
		}

		[Fact]
		public void PasswordCheckAcceptsOnlyTheCurrentPassword()
		{
			var users = new SftpUsers();
			users.Add("bob", "first");
			Assert.True(users.Validate("bob", "first"));
			Assert.False(users.Validate("bob", "wrong"));
			Assert.False(users.Validate("carol", "first"));
			// Adding an existing name replaces its password instead of adding a second entry, so
			// Count stays 1.
			users.Add("bob", "second");
			Assert.Equal(1, users.Count);
			Assert.False(users.Validate("bob", "first"));
			Assert.True(users.Validate("bob", "second"));
		}
	}
}
