using System;

namespace ValteMex.Sftp.Shared
{
	/// <summary>
	/// File and folder operations a client may do; the settings keep one bit per operation.
	/// </summary>
	[Flags]
	public enum AllowedOperationFlags
	{
		Upload = 1,
		Download = 2,
		Delete = 4,
		Rename = 8,
		ListDirectory = 16,
		CreateDirectory = 32,
		RemoveDirectory = 64
	}

	/// <summary>
	/// Kind of a client session, kept in the SSH user's tag once a service is granted.
	/// </summary>
	public enum SessionType
	{
		Unknown,
		SessionNotLoggedIn,
		SessionSftp,
		SessionScp
	}

	/// <summary>
	/// First word of each service log line, naming the event it records.
	/// </summary>
	public enum LogMessageType
	{
		None,
		Helper,
		SftpLogin,
		SftpAuthenticationFailed,
		SftpUpload,
		SftpUploadReject,
		SftpDownload,
		SftpDownloadReject,
		SftpDeleteFile,
		SftpDeleteFileReject,
		SftpRename,
		SftpRenameReject,
		SftpMakeDir,
		SftpMakeDirReject,
		SftpRemoveDir,
		SftpRemoveDirReject,
		SftpListDir,
		SftpListDirReject
	}
}
