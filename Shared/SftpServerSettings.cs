using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Xml;

namespace ValteMex.Sftp.Shared
{
	/// <summary>
	/// Server settings, kept as XML in the file SftpConstants.GetFullPathToSettings() names. The
	/// tray writes the file and the service reads it; a missing file gives the defaults below.
	/// </summary>
	[DataContract(Namespace = "")]
	public sealed class SftpServerSettings
	{
		public SftpServerSettings()
		{
			AllowedOps = AllowedOperationFlags.Upload | AllowedOperationFlags.Download | AllowedOperationFlags.Delete
				| AllowedOperationFlags.Rename | AllowedOperationFlags.ListDirectory
				| AllowedOperationFlags.CreateDirectory | AllowedOperationFlags.RemoveDirectory;
			AllowSftp = true;
			AllowScp = true;
			BindingAddresses = new string[] { "0.0.0.0" };
			PortNumber = 22;
			RootDirectory = string.Empty;
		}

		[DataMember] public AllowedOperationFlags AllowedOps { get; set; }
		[DataMember] public bool AllowFileOverwrite { get; set; }
		[DataMember] public bool AutoRenameOnOverwrite { get; set; }
		[DataMember] public bool AllowSftp { get; set; }
		[DataMember] public bool AllowScp { get; set; }
		[DataMember] public bool AllowAnonymousLogin { get; set; }
		[DataMember] public bool AllowDirectoryJunctions { get; set; }
		[DataMember] public short ClientAliveInterval { get; set; }
		[DataMember] public string[] BindingAddresses { get; set; }
		[DataMember] public ushort PortNumber { get; set; }
		[DataMember] public string RootDirectory { get; set; }
		[DataMember] public SftpUsers Users { get; set; }

		public static SftpServerSettings ReadSettings()
		{
			return Read(SftpConstants.GetFullPathToSettings());
		}

		public static void WriteSettings(SftpServerSettings settings)
		{
			string path = SftpConstants.GetFullPathToSettings();
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using (var writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true }))
			{
				new DataContractSerializer(typeof(SftpServerSettings)).WriteObject(writer, settings);
			}
		}

		/// <summary>
		/// Every entry must be an address, or an address and a prefix length that fits its family,
		/// as in "192.168.1.0/24".
		/// </summary>
		public static bool ValidateAddresses(string[] addresses)
		{
			if (addresses == null || addresses.Length == 0)
			{
				return false;
			}
			foreach (string entry in addresses)
			{
				string[] parts = (entry ?? string.Empty).Trim().Split('/');
				if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out IPAddress address))
				{
					return false;
				}
				int maxPrefix = address.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32;
				if (parts.Length == 2 && (!ushort.TryParse(parts[1], out ushort prefix) || prefix > maxPrefix))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Reads the file at path, or gives the defaults when there is none; a file that is not
		/// valid settings XML throws FormatException.
		/// </summary>
		internal static SftpServerSettings Read(string path)
		{
			if (!File.Exists(path))
			{
				return new SftpServerSettings();
			}
			// The file is read first, so a failure to open it keeps its own exception and only
			// what fails in parsing becomes a FormatException.
			string xml = File.ReadAllText(path);
			try
			{
				using (var reader = XmlReader.Create(new StringReader(xml)))
				{
					return (SftpServerSettings)new DataContractSerializer(typeof(SftpServerSettings)).ReadObject(reader);
				}
			}
			catch (Exception ex)
			{
				throw new FormatException("The settings file " + path + " is not valid.", ex);
			}
		}
	}
}
