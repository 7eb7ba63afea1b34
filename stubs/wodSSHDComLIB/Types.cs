// Stand-in for the wodSSHD COM server component (wodSSHDComLIB), which can't be had here: the
// session, the enums and the event signatures the Listener uses. See wodSSHDComClass.cs.
namespace wodSSHDComLIB
{
	public enum SSHActions
	{
		NotRequested = 0,
		Allow = 1
	}

	public enum SSHServiceTypes
	{
		SubSystem = 3,
		SCP = 5
	}

	public enum SSHKeyTypes
	{
		SKT_RSA,
		SKT_DSA,
		SKT_EC_DSA
	}

	public enum SSHStates
	{
		Disconnected,
		Connected,
		LoggedIn
	}

	/// <summary>One client connection.</summary>
	public class SSHUser
	{
		public string Login { get; internal set; }
		public string HomeDir { get; set; }
		public object Tag { get; set; }
		public string RemoteIP { get; internal set; }
		public int ExitReason { get; internal set; }
		public string ExitDescription { get; internal set; }
		public long BytesDownload { get; internal set; }
		public long BytesUpload { get; internal set; }
	}

	public delegate void LoginPasswordHandler(SSHUser user, string login, string password, ref SSHActions action);
	public delegate void ServiceRequestHandler(SSHUser user, int serviceIndex, ref SSHServiceTypes serviceType, ref string servicePath, ref SSHActions action);
	public delegate void ServiceStartHandler(SSHUser user, int serviceIndex, SSHServiceTypes serviceType, string serviceName);
	public delegate void FileRequestHandler(SSHUser user, string relativePath, ref string resolvedPath, ref SSHActions action);
	public delegate void RenameHandler(SSHUser user, string relativePath, ref string resolvedPath, ref string newName, ref SSHActions action);
	public delegate void ProgressHandler(SSHUser user, int positionLo, int positionHi, int totalLo, int totalHi);
	public delegate void TransferCompleteHandler(SSHUser user, bool successful);
	public delegate void StateChangedHandler(SSHUser user, SSHStates newState, SSHStates oldState);
	public delegate void DisconnectedHandler(SSHUser user);
}
