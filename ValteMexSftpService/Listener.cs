/*
 * Hosts SSH file-transfer servers, one per local binding address, and decides on each login,
 * service request and SFTP file operation they raise. Reconfigure turns configured address or CIDR
 * entries into concrete local addresses, starts a server object on each with host keys loaded from
 * or generated into the settings folder, and stops servers whose address dropped out. Each
 * server's events are wired to this instance's handlers, which read the shared settings under a
 * reader lock while Reconfigure and key reload swap settings or restart servers under the writer
 * lock. File operations are allowed only when their flag is enabled and the path stays inside the
 * user's home folder, and each decision is logged; the first accepted service request tags the
 * session as SFTP or SCP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ValteMex.Logging;
using ValteMex.Sftp.Shared;
using wodSSHDComLIB;

namespace ValteMex.Sftp.Service
{
    /// <summary>
    /// No server exists until the first Reconfigure call, which also supplies the settings every
    /// handler reads.
    /// </summary>
    internal sealed class Listener : IListener, IDisposable
    {
        private static readonly Log myLog = new Log(typeof(Listener));

        /// <summary>
        /// Running server objects keyed by the address each is bound to; Reconfigure adds and
        /// removes entries, and Dispose sets the field to null.
        /// </summary>
        private Dictionary<IPAddress, wodSSHDComClass> _servers;
        /// <summary>
        /// The writer side is held by Reconfigure and ReloadPrivateKey while they change settings
        /// or restart servers; the reader side is held by the event handlers, so a handler never
        /// sees a half-applied reconfiguration.
        /// </summary>
        private ReaderWriterLock _rwl;
        /// <summary>
        /// Replaced as a whole by each Reconfigure call and null before the first one, which
        /// sshd_LoginPassword checks for.
        /// </summary>
        private SftpServerSettings _settings;

        /// <summary>
        /// Folder that holds the host key files sftp.rsa, sftp.dsa and sftp.ecdsa.
        /// </summary>
        private readonly string fullPathToSettings;
        /// <summary>
        /// Copied into the FIPS property of each server that CreateServer builds.
        /// </summary>
        private readonly bool fipsMode;
        /// <summary>
        /// Set once the FIPS message has been written, so servers created later do not log it
        /// again.
        /// </summary>
        private bool isFipsModeInitialized;

        public Listener(string fullPathToSettings, bool fipsMode)
        {
            _servers = new Dictionary<IPAddress, wodSSHDComClass>();
            _rwl = new ReaderWriterLock();

            this.fullPathToSettings = fullPathToSettings;
            this.fipsMode = fipsMode;
            this.isFipsModeInitialized = false;
        }

        /// <summary>
        /// Raised once for each address whose server could not be created, started or restarted
        /// during Reconfigure, after that address was dropped from _servers.
        /// </summary>
        public event Action<Exception, IPAddress> OnReconfigureError;

        private string GetOpenSslFipsModulePath()
        {
            // Appends the relative part to the application base directory by plain concatenation;
            // the result is used only in the FIPS log message.
            return AppDomain.CurrentDomain.BaseDirectory + @"openssl\fipsmodule.cnf";
        }

        #region SftpTransferComplete Event Handler

        private void sshd_SftpTransferComplete(SSHUser user, bool successful)
        {
            myLog.DebugFormat("sshd_SftpTransferComplete: User:{0}, successful:{1}, exitReason:{2}, exitDescription:{3}", user.Login, successful, user.ExitReason, user.ExitDescription);
        }

        #endregion

        #region SftpProgress Event Handler

        /// <summary>
        /// Positions and totals arrive as separate low and high 32-bit halves and are logged raw,
        /// not combined into 64-bit values.
        /// </summary>
        private void sshd_SftpProgress(SSHUser user, int positionlo, int positionhi, int totallo, int totalhi)
        {
            myLog.DebugFormat("sshd_SftpProgress User:{0}, positionlo:{1}, positionhi:{2}, totallo:{3}, totalhi:{4}",
                              user.Login, positionlo, positionhi, totallo, totalhi);
        }

        #endregion

        #region StateChanges Event Handler

        private void sshd_StateChanged(SSHUser user, SSHStates newstate, SSHStates oldstate)
        {
            myLog.DebugFormat("sshd_StateChanged User:{0}, newstate:{1}, oldstate:{2}", user.Login, newstate, oldstate);
        }

        #endregion

        #region Disconnected Event Handler

        /// <summary>
        /// Logs the session's byte counters when a connection ends.
        /// </summary>
        private void sshd_Disconnected(SSHUser user)
        {
            myLog.DebugFormat("sshd_Disconnected User:{0}, bytesDownload:{1}, bytesUpload:{2}", user.Login, user.BytesDownload, user.BytesUpload);
        }

        #endregion

        /// <summary>
        /// Reads the server's properties only when debug logging is on; any failure becomes a
        /// warning, so a logging problem cannot make Reconfigure treat a started server as failed.
        /// </summary>
        private void LogWodData(wodSSHDComClass sshd)
        {
            //  Log all variables from wodSSHDComClass type
            try
            {
                if (myLog.IsDebugEnabled)
                {
                    myLog.Debug(BuildDebugString(sshd));
                }
            }
            catch (Exception ex)
            {
                myLog.Warn("Can't log WOD data.", ex);
            }
        }

        /// <summary>
        /// Each property is read through AppendPropertyValue, so a property that throws only drops
        /// its own line; Trim removes the final line break.
        /// </summary>
        private string BuildDebugString(wodSSHDComClass sshd)
        {
            var debug = new System.Text.StringBuilder();
            debug.AppendLine("WOD details:");

            AppendPropertyValue(debug, "WOD SSHD Assembly Version", () => sshd.GetType().Assembly.GetName().Version);
            AppendPropertyValue(debug, "WOD SSHD Assembly location", () => sshd.GetType().Assembly.Location);
            AppendPropertyValue(debug, "Authentication", () => sshd.Authentication);
            AppendPropertyValue(debug, "BannerText", () => sshd.BannerText);
            AppendPropertyValue(debug, "BindIP", () => sshd.BindIP);
            AppendPropertyValue(debug, "BufferSize", () => sshd.BufferSize);
            AppendPropertyValue(debug, "DebugFile", () => sshd.DebugFile);
            AppendPropertyValue(debug, "Encryption", () => sshd.Encryption);
            AppendPropertyValue(debug, "EncryptionList", () => sshd.EncryptionList);
            AppendPropertyValue(debug, "FIPS", () => sshd.FIPS);
            AppendPropertyValue(debug, "HMacList", () => sshd.HMacList);
            AppendPropertyValue(debug, "KeepAlives", () => sshd.KeepAlives);
            AppendPropertyValue(debug, "KeyExchangeList", () => sshd.KeyExchangeList);
            AppendPropertyValue(debug, "Keys", () => sshd.Keys);
            AppendPropertyValue(debug, "Language", () => sshd.Language);
            AppendPropertyValue(debug, "MaxLoginAttempts", () => sshd.MaxLoginAttempts);
            AppendPropertyValue(debug, "MonitorTransfers", () => sshd.MonitorTransfers);
            AppendPropertyValue(debug, "MyHostname", () => sshd.MyHostname);
            AppendPropertyValue(debug, "MyIP", () => sshd.MyIP);
            AppendPropertyValue(debug, "Port", () => sshd.Port);
            AppendPropertyValue(debug, "Protocol", () => sshd.Protocol);
            AppendPropertyValue(debug, "ServerName", () => sshd.ServerName);
            AppendPropertyValue(debug, "Shell", () => sshd.Shell);
            AppendPropertyValue(debug, "Status", () => sshd.Status);
            AppendPropertyValue(debug, "TerminalEmulation", () => sshd.TerminalEmulation);
            AppendPropertyValue(debug, "Timeout", () => sshd.Timeout);
            AppendPropertyValue(debug, "UseIPv6", () => sshd.UseIPv6);
            AppendPropertyValue(debug, "Version", () => sshd.Version);

            return debug.ToString().Trim();
        }

        private void AppendPropertyValue(System.Text.StringBuilder builder, string property, Func<object> getter)
        {
            try
            {
                // The getter runs inside the try, so an exception from the property read is logged
                // as a warning and the builder simply lacks that line.
                builder.AppendLine(string.Format("  {0}: {1}", property, getter()));
            }
            catch (Exception ex)
            {
                myLog.Warn("Can't get the " + property + " value.", ex);
            }
        }

        #region ServiceStart Event Handler

        private void sshd_ServiceStart(SSHUser user, int serviceindex, SSHServiceTypes servicetype, string servicename)
        {
            // Logs remote IP, login, service index, type and name, space separated, at info level.
            myLog.Info(string.Format("{0} {1} {2} {3} {4}", user.RemoteIP, user.Login, serviceindex, servicetype, servicename));
        }

        #endregion

        /// <summary>
        /// Decides whether resolvedPath stays within homeDir: the folder containing resolvedPath
        /// must be homeDir itself or lie below it. Example: home C:\Data with resolved
        /// C:\Data\in\a.txt gives folder C:\Data\in, whose parent matches, so true;
        /// C:\Data\..\Other\a.txt normalizes to C:\Other, whose parents never match, so false. When
        /// junctions are disallowed, a reparse point on the relative path rejects first.
        /// </summary>
        private bool IsParentDirectory(string homeDir, string relativePath, string resolvedPath)
        {
            if (!_settings.AllowDirectoryJunctions && HasJunctionInPath(homeDir, relativePath))
            {
                return false;
            }

            // A root path has no containing folder, so GetDirectoryName returns null and the
            // exception makes the calling handler log it and leave the action unallowed.
            string directoryName = System.IO.Path.GetDirectoryName(resolvedPath) ?? throw new InvalidOperationException();
            // Combine keeps an absolute directoryName as it is, and GetFullPath resolves '.' and
            // '..' segments, so climbing out of home is caught by the comparisons below.
            string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(homeDir, directoryName));
            DirectoryInfo rootInfo = new DirectoryInfo(homeDir);
            DirectoryInfo parentInfo = new DirectoryInfo(fullPath);

            // Full names are compared as ordinal text ignoring case; a file directly in the home
            // folder matches here.
            if (string.Compare(rootInfo.FullName, parentInfo.FullName, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }

            bool foundParent = false;

            // Walks upward until the drive root, whose Parent is null; reaching it without meeting
            // homeDir means the path lies outside home.
            while (parentInfo.Parent != null)
            {
                if (string.Compare(parentInfo.Parent.FullName, rootInfo.FullName, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    foundParent = true;
                    break;
                }

                parentInfo = parentInfo.Parent;
            }

            return foundParent;
        }

        /// <summary>
        /// Walks from scpRoot through each folder segment of the relative path, building the path
        /// cumulatively, and reports true at the first existing folder that is a reparse point
        /// (junction or symbolic link). Example: in\sub\a.txt tests root\in, then root\in\sub.
        /// Folders that do not exist yet are passed over, so a folder about to be created does not
        /// count.
        /// </summary>
        private bool HasJunctionInPath(string scpRoot, string path)
        {
            // Only the folder part of the relative path is checked, split on the directory
            // separator. A bare file name yields one empty segment, so just the root is tested,
            // and a null folder name yields no segments.
            string[] nested = System.IO.Path.GetDirectoryName(path)?.Split(System.IO.Path.DirectorySeparatorChar) ?? new string[] { };

            string checkPath = scpRoot;

            foreach (string nest in nested)
            {
                checkPath = System.IO.Path.Combine(checkPath, nest);
                DirectoryInfo di = new DirectoryInfo(checkPath);

                if (di.Exists && di.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    myLog.WarnFormat("Junction or symbolic link has been detected:{0}", checkPath);
                    return true;
                }
            }

            return false;
        }

        #region SftpUploadFile Event Handler

        /// <summary>
        /// Allows an upload only when Upload is enabled and the path passes IsParentDirectory; an
        /// existing target is refused when overwrite is off, or is first moved aside when
        /// auto-rename is on. resolvedPath is never assigned here, so an allowed upload goes to the
        /// path the library resolved.
        /// </summary>
        private void sshd_SftpUploadFile(SSHUser user, string relativePath, ref string resolvedPath, ref SSHActions action)
        {
            myLog.Debug("UploadFile user:" + user.Login);
            myLog.Debug("UploadFile relativePath:" + relativePath);
            myLog.Debug("UploadFile resolvedPath:" + resolvedPath);
            /*
             * The logged-on user is attempting to upload a file. This event gives you the
             * chance to reject this action. You may modify the resolvedPath; the file will
             * be placed in the new location.
             *
             * relativePath is a user-homedir-relative path (what the user wants this path to be).
             * resolvedPath is the actual path that will be used.
             */
            _rwl.AcquireReaderLock(TimeSpan.FromSeconds(1));
            // If the reader lock is not granted within one second, ReaderWriterLock throws before
            // this try is entered, so the exception leaves the handler and the finally does not
            // release a lock that was never taken.
            try
            {
                // Only the success path assigns Allow; every early return, rejection or caught
                // exception leaves the action at NotRequested.
                action = SSHActions.NotRequested;
                // Reads the SFTP or SCP tag set by sshd_ServiceRequest; it is used only in the log
                // lines.
                SessionType sessionType = GetSessionType(user);

                if (_settings.AllowedOps.HasFlag(AllowedOperationFlags.Upload) && IsParentDirectory(user.HomeDir, relativePath, resolvedPath))
                {
                    // Overwrite is checked before auto-rename, so with AllowFileOverwrite off an
                    // existing file is rejected even when AutoRenameOnOverwrite is on.
                    if (File.Exists(resolvedPath) && !_settings.AllowFileOverwrite)
                    {
                        var message = string.Format("File upload rejected (file already exists, auto-renaming disabled); user {0} from IP {1}; path \"{2}\".", user.Login, user.RemoteIP, relativePath);
                        myLog.InfoFormat("{0} {1} {2}", LogMessageType.SftpUploadReject, sessionType, message);
                        return;
                    }

                    var messageBuilder = string.Format("User {0} from IP {1} uploading file to \"{2}\".", user.Login, user.RemoteIP, relativePath);

                    // With overwrite allowed and auto-rename on, the old file is moved aside
                    // before the upload is allowed; with auto-rename off nothing is moved and the
                    // upload targets the existing file.
                    if (File.Exists(resolvedPath) && _settings.AutoRenameOnOverwrite)
                    {
                        var fileDirectory = Path.GetDirectoryName(resolvedPath);
                        // The suffix uses local time to the second, so report.txt becomes
                        // report_MM-dd-yy_HH-mm-ss.txt with the current values; a second rename of
                        // the same name within that second targets an existing file, File.Move
                        // throws, and the catch leaves the upload unallowed.
                        var newFileName = Path.GetFileNameWithoutExtension(resolvedPath) + DateTime.Now.ToString("_MM-dd-yy_HH-mm-ss");
                        var newFileExtension = Path.GetExtension(resolvedPath);
                        // fileDirectory is the folder of resolvedPath, so the renamed copy stays
                        // beside the file being uploaded.
                        var newResolvedPath = $"{fileDirectory}{Path.DirectorySeparatorChar}{newFileName}{newFileExtension}";

                        File.Move(resolvedPath, newResolvedPath);

                        messageBuilder += $" Existing file renamed to {Path.GetFileName(newResolvedPath)}.";
                    }

                    myLog.InfoFormat("{0} {1} {2}", LogMessageType.SftpUpload, sessionType, messageBuilder);
                    action = SSHActions.Allow;
                }
                else
                {
                    var message = string.Format("File upload rejected; user {0} from IP {1}; path \"{2}\".", user.Login, user.RemoteIP, relativePath);
                    myLog.InfoFormat("{0} {1} {2}", LogMessageType.SftpUploadReject, sessionType, message);
                }

                return;
            }
            catch (Exception ex)
            {
                // Logs only the reject tag with the exception; user and path are not part of this
                // message.
                myLog.Error(string.Format("{0}", LogMessageType.SftpUploadReject), ex);
                return;
            }
            finally
            {
                _rwl.ReleaseReaderLock();
            }
        }

        #endregion

        #region SftpRename Event Handler

        /// <summary>
        /// Allows a rename only when Rename is enabled and both the destination, built from home
        /// plus newName, and the source pass IsParentDirectory; newName itself is passed back
        /// unchanged.
        /// </summary>
        private void sshd_SftpRename(SSHUser user, string relativePath, ref string resolvedPath, ref string newName, ref SSHActions action)
        {
            /*
         * The logged-on user is attempting to rename a file. This event gives you the
         * chance to reject this action.
         *
         * relativePath is a user-homedir-relative path (what user wants this path to be).
         * resolvedPath is the actual path that will be used.
         * newName is also a home-dir relative path.
         */
            _rwl.AcquireReaderLock(TimeSpan.FromSeconds(1));
            try
            {
                action = SSHActions.NotRequested;

                SessionType sessionType = GetSessionType(user);
                // The leading '/' is stripped because Path.Combine treats a rooted second argument
                // as absolute and would drop the home folder.
                var newPath = System.IO.Path.Combine(user.HomeDir, newName.TrimStart('/'));
                // Both the source and the destination must lie inside the home folder, and the
                // junction check walks each one's own relative path.
                if (_settings.AllowedOps.HasFlag(AllowedOperationFlags.Rename) && IsParentDirectory(user.HomeDir, newName, newPath) && IsParentDirectory(user.HomeDir, relativePath, resolvedPath))
                {
                    var message = string.Format("User {0} from IP {1} renaming file at \"{2}\" to \"{3}\".", user.Login, user.RemoteIP, relativePath, newName);
                    myLog.InfoFormat("{0} {1} {2}", LogMessageType.SftpRename, sessionType, message);
                    action = SSHActions.Allow;
                }
                else
                {
                    var message = string.Format("Directory listing rejected; user {0} from IP {1}; path \"{2}\", new path \"{3}\".", user.Login, user.RemoteIP, relativePath, newName);
                    myLog.InfoFormat("{0} {1} {2}", LogMessageType.SftpRenameReject, sessionType, message);
                }

                return;
            }
            catch (Exception ex)
            {
                // ErrorFormat writes the reject tag and the exception's text as a single line.
                myLog.ErrorFormat("{0} {1}", LogMessageType.SftpRenameReject, ex);
                return;
            }
            finally
            {
                _rwl.ReleaseReaderLock();
            }
        }

        #endregion

        #region SftpRemoveDir Event Handler

        /// <summary>
        /// Allows removing a folder when the RemoveDirectory flag is set and the folder containing
        /// the target is home or lies below it; otherwise the request is logged as rejected.
        /// </summary>
        private void sshd_SftpRemoveDir(SSHUser user, string relativePath, ref string resolvedPath, ref SSHActions action)
        {
            /*
         * This event occurs as the client requests the removal of a directory.
         * You may choose to reject the change.
         *
         * relativePath is a user-homedir-relative path (what user wants this path to be).
         * resolvedPath is the actual path that will be used.
         */
            _rwl.AcquireReaderLock(TimeSpan.FromSeconds(1));
            try
            {
                action = SSHActions.NotRequested;
                SessionType sessionType = GetSessionType(user);

                if (_settings.AllowedOps.HasFlag(AllowedOperationFlags.RemoveDirectory) && IsParentDirectory(user.HomeDir, relativePath, resolvedPath))
                {
                    var message = string.Format("User {0} from IP {1} removing directory at \"{2}\".", user.Login, user.RemoteIP, relativePath);
                    myLog.InfoFormat("{0} {1} {2}", LogMessageType.SftpRemoveDir, sessionType, message);
                    action = SSHActions.Allow;
                }
                else
                {
                    var message = string.Format("Directory removal rejected; user {0} from IP {1}; path \"{2}\".", user.Login, user.RemoteIP, relativePath);
                    myLog.InfoFormat("{0} {1} {2}", LogMessageType.SftpRemoveDirReject, sessionType, message);
                }

                return;
            }
            catch (Exception ex)
            {
                myLog.ErrorFormat("{0} {1}", LogMessageType.SftpRemoveDirReject, ex);
                return;
            }
            finally
            {
                _rwl.ReleaseReaderLock();
            }
        }

        #endregion

        #region SftpMakeDir Event Handler

        /// <summary>
        /// Allows creating a folder under the CreateDirectory flag when its parent is home or below
        /// it; with junctions disallowed, any existing reparse point along the relative path
        /// rejects it.
        /// </summary>
        private void sshd_SftpMakeDir(SSHUser user, string relativePath, ref string resolvedPath, ref SSHActions action)
        {
            /*
         * This event occurs as the client requests the creation of a directory.
         * You may choose to reject the change.
         *
         * relativePath is a user-homedir-relative path (what user wants this path to be).
         * resolvedPath is the actual path that will be used.
         */
            _rwl.AcquireReaderLock(TimeSpan.FromSeconds(1));
            try
            {
                action = SSHActions.NotRequested;
                SessionType sessionType = GetSessionType(user);

                if (_settings.AllowedOps.HasFlag(AllowedOperationFlags.CreateDirectory) && IsParentDirectory(user.HomeDir, relativePath, resolvedPath))
                {
                    var message = string.Format("User {0} from IP {1} creating directory at \"{2}\".", user.Login, user.RemoteIP, relativePath);
                    myLog.InfoFormat("{0} {1} {2}", LogMessageType.SftpMakeDir, sessionType, message);
                    action = SSHActions.Allow;
                }
                else
                {
                    var message = string.Format("Directory creation rejected; user {0} from IP {1}; path \"{2}\".", user.Login, user.RemoteIP, relativePath);
                    myLog.InfoFormat("{0} {1} {2}", LogMessageType.SftpMakeDirReject, sessionType, message);
                }

                return;
            }
            catch (Exception ex)
            {
                myLog.ErrorFormat("{0} {1}", LogMessageType.SftpMakeDirReject, ex);
                return;
            }
            finally
            {
                _rwl.ReleaseReaderLock();
            }
        }

        #endregion

        #region SftpListDir Event Handler

        /// <summary>
        /// Allows a listing under the ListDirectory flag, subject to the same home-folder
        /// containment check as the other path handlers.
        /// </summary>
        private void sshd_SftpListDir(SSHUser user, string relativePath, ref string resolvedPath, ref SSHActions action)
        {
            /*
         * This event occurs as the client requests a directory listing.  You may
         * reject this event.
         *
         * relativePath is a user-homedir-relative path (what user wants this path to be).
         * resolvedPath is the actual path that will be used.
         */
            _rwl.AcquireReaderLock(TimeSpan.FromSeconds(1));
            try
            {
                action = SSHActions.NotRequested;
                SessionType sessionType = GetSessionType(user);

                if (_settings.AllowedOps.HasFlag(AllowedOperationFlags.ListDirectory) && IsParentDirectory(user.HomeDir, relativePath, resolvedPath))
                {
                    var message = string.Format("User {0} from IP {1} listing directory at \"{2}\".", user.Login, user.RemoteIP, relativePath);
                    myLog.InfoFormat("{0} {1} {2}", LogMessageType.SftpListDir, sessionType, message);
                    action = SSHActions.Allow;
                }
                else
                {
                    var message = string.Format("Directory listing rejected; user {0} from IP {1}; path \"{2}\".", user.Login, user.RemoteIP, relativePath);
                    myLog.InfoFormat("{0} {1} {2}", LogMessageType.SftpListDirReject, sessionType, message);
                }

                return;
            }
            catch (Exception ex)
            {
                myLog.ErrorFormat("{0} {1}", LogMessageType.SftpListDirReject, ex);
                return;
            }
            finally
            {
                _rwl.ReleaseReaderLock();
            }
        }

        #endregion

        #region SftpDownloadFile Event Handler

        /// <summary>
        /// Allows a download under the Download flag when the file's folder passes
        /// IsParentDirectory; nothing about the file itself, such as its existence, is checked
        /// here.
        /// </summary>
        private void sshd_SftpDownloadFile(SSHUser user, string relativePath, ref string resolvedPath, ref SSHActions action)
        {
            /*
         * This event occurs when the client is requesting a file download.  You may
         * reject this action.
         *
         * relativePath is a user-homedir-relative path (what user wants this path to be).
         * resolvedPath is the actual path that will be used.
         */
            _rwl.AcquireReaderLock(TimeSpan.FromSeconds(1));
            try
            {
                action = SSHActions.NotRequested;
                SessionType sessionType = GetSessionType(user);

                if (_settings.AllowedOps.HasFlag(AllowedOperationFlags.Download) && IsParentDirectory(user.HomeDir, relativePath, resolvedPath))
                {
                    var message = string.Format("User {0} from IP {1} downloading file at \"{2}\".", user.Login, user.RemoteIP, relativePath);
                    myLog.InfoFormat("{0} {1} {2}", LogMessageType.SftpDownload, sessionType, message);
                    action = SSHActions.Allow;
                }
                else
                {
                    var message = string.Format("File download rejected; user {0} from IP {1}; path \"{2}\".", user.Login, user.RemoteIP, relativePath);
                    myLog.InfoFormat("{0} {1} {2}", LogMessageType.SftpDownloadReject, sessionType, message);
                }

                return;
            }
            catch (Exception ex)
            {
                myLog.ErrorFormat("{0} {1}", LogMessageType.SftpDownloadReject, ex);
                return;
            }
            finally
            {
                _rwl.ReleaseReaderLock();
            }
        }

        #endregion

        #region SftpDeleteFile Event Handler

        /// <summary>
        /// Allows deleting a file under the Delete flag when its folder is home or lies below it;
        /// the decision and the requested relative path are logged either way.
        /// </summary>
        private void sshd_SftpDeleteFile(SSHUser user, string relativePath, ref string resolvedPath, ref SSHActions action)
        {
            /*
         * This event occurs as the client requests the deletion of a file. You may
         * reject this event.
         *
         * relativePath is a user-homedir-relative path (what user wants this path to be).
         * resolvedPath is the actual path that will be used.
         */
            _rwl.AcquireReaderLock(TimeSpan.FromSeconds(1));
            try
            {
                action = SSHActions.NotRequested;
                SessionType sessionType = GetSessionType(user);

                if (_settings.AllowedOps.HasFlag(AllowedOperationFlags.Delete) && IsParentDirectory(user.HomeDir, relativePath, resolvedPath))
                {
                    var message = string.Format("User {0} from IP {1} deleting file at \"{2}\".", user.Login, user.RemoteIP, relativePath);
                    myLog.InfoFormat("{0} {1} {2}", LogMessageType.SftpDeleteFile, sessionType, message);
                    action = SSHActions.Allow;
                }
                else
                {
                    var message = string.Format("File deletion rejected; user {0} from IP {1}; path \"{2}\".", user.Login, user.RemoteIP, relativePath);
                    myLog.InfoFormat("{0} {1} {2}", LogMessageType.SftpDeleteFileReject, sessionType, message);
                }

                return;
            }
            catch (Exception ex)
            {
                myLog.ErrorFormat("{0} {1}", LogMessageType.SftpDeleteFileReject, ex);
                return;
            }
            finally
            {
                _rwl.ReleaseReaderLock();
            }
        }

        #endregion

        #region ServiceRequest Event Handler

        /// <summary>
        /// Accepts at most one file-transfer channel per session: the first allowed SFTP subsystem
        /// or SCP request stores its SessionType in user.Tag, and any later request for the same
        /// user finds the tag and stays unallowed. Service types other than SubSystem and SCP are
        /// never allowed.
        /// </summary>
        private void sshd_ServiceRequest(SSHUser user, int serviceIndex, ref SSHServiceTypes serviceType, ref string servicePath, ref SSHActions action)
        {
            // Logged before the lock is taken, so the action value is recorded as the library
            // passed it in.
            myLog.Info(string.Format("{0} {1} {2} {3} {4} {5}", user.RemoteIP, user.Login, serviceIndex, serviceType, servicePath, action));
            // Taken with a one-second limit; a timeout throws here, outside the try, so neither
            // the catch nor the finally runs.
            _rwl.AcquireReaderLock(TimeSpan.FromSeconds(1));
            try
            {
                action = SSHActions.NotRequested;
                switch (serviceType)
                {
                    // servicePath is not inspected, so any subsystem request is treated as SFTP.
                    case SSHServiceTypes.SubSystem: //SCP or SFTP subsystem - value 3
                        {
                            if (!_settings.AllowSftp)
                            {
                                return;
                            }

                            // A tag from an earlier channel rejects this one without a log line,
                            // whether that channel was SFTP or SCP.
                            if (user.Tag is SessionType)
                            {
                                return;
                            }

                            action = SSHActions.Allow;
                            // Read later by GetSessionType to label the file-operation log lines.
                            user.Tag = SessionType.SessionSftp;

                            return;
                        }
                    case SSHServiceTypes.SCP: //SCP - value 5
                        {
                            if (!_settings.AllowScp)
                            {
                                return;
                            }

                            if (user.Tag is SessionType)
                            {
                                myLog.DebugFormat("User {0} from IP {1} is using a fancy-schmancy client that's opening multiple SSH channels.  Can't have that!", user.Login, user.RemoteIP);
                                return;
                            }

                            action = SSHActions.Allow;
                            user.Tag = SessionType.SessionScp;

                            return;
                        }
                    default:
                        {
                            return;
                        }
                }
            }
            catch (Exception ex)
            {
                // LogMessageType.None marks this error as not tied to a particular file operation.
                myLog.ErrorFormat("{0} {1}", LogMessageType.None, ex);
                return;
            }
            finally
            {
                _rwl.ReleaseReaderLock();
            }
        }

        #endregion

        #region LoginPassword Event Handler

        /// <summary>
        /// Decides a password login in order: missing settings reject, anonymous mode accepts any
        /// login and password, a missing or empty user list rejects, otherwise Users.Validate
        /// decides. Each accepted login gets RootDirectory as its home, so all users share one
        /// root.
        /// </summary>
        private void sshd_LoginPassword(SSHUser user, string login, string password, ref SSHActions action)
        {
            _rwl.AcquireReaderLock(TimeSpan.FromSeconds(1));
            try
            {
                // Set first so every return before an accept leaves the login unallowed.
                action = SSHActions.NotRequested;

                if (_settings == null)
                {
                    myLog.DebugFormat("Rejecting user {0} due to missing settings object.", login);
                    myLog.InfoFormat("{0} {1} {2}", LogMessageType.SftpAuthenticationFailed, SessionType.SessionNotLoggedIn, $"Rejecting user {login} due to missing settings object.");
                    return;
                }

                if (_settings.AllowAnonymousLogin)
                {
                    myLog.InfoFormat("{0} {1} {2}", LogMessageType.SftpLogin, SessionType.SessionNotLoggedIn, $"Authenticated user {login} from IP {user.RemoteIP}.");
                    action = SSHActions.Allow;
                    // HomeDir is the folder each path handler later compares against in
                    // IsParentDirectory.
                    user.HomeDir = _settings.RootDirectory;
                    return;
                }

                if (_settings.Users == null || _settings.Users.Count == 0)
                {
                    myLog.DebugFormat("Rejecting user {0} due to not configured users list. Go to Configure -> Users tab and add users which are allowed to login.", login);
                    myLog.InfoFormat("{0} {1} {2}", LogMessageType.SftpAuthenticationFailed, SessionType.SessionNotLoggedIn, $"Rejecting user {login} due to not configured users list. Go to Configure -> Users tab and add users which are allowed to login.");
                    return;
                }

                if (_settings.Users.Validate(login, password))
                {
                    myLog.InfoFormat("{0} {1} {2}", LogMessageType.SftpLogin, SessionType.SessionNotLoggedIn, $"Authenticated user {login} from IP {user.RemoteIP}.");
                    action = SSHActions.Allow;
                    user.HomeDir = _settings.RootDirectory;
                    return;
                }

                myLog.InfoFormat("{0} {1} {2}", LogMessageType.SftpAuthenticationFailed, SessionType.SessionNotLoggedIn, $"Authentication failed for user {login} from IP {user.RemoteIP}; bad username or password.");
                return;
            }
            catch (Exception ex)
            {
                myLog.ErrorFormat("{0} {1}", LogMessageType.SftpAuthenticationFailed, ex);
                return;
            }
            finally
            {
                _rwl.ReleaseReaderLock();
            }
        }

        #endregion

        /// <summary>
        /// Builds a fresh debug-log path under the common application-data folder, creating
        /// ValteMex\Sshd if needed; the new GUID gives each created server its own file,
        /// sshd_&lt;guid&gt;.txt.
        /// </summary>
        private static string GetSshdLogName()
        {
            Guid guid = Guid.NewGuid();
            string directoryPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValteMex", "Sshd");

            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            return System.IO.Path.Combine(directoryPath, "sshd_" + guid + ".txt");
        }

        #region IListener implementation

        /// <summary>
        /// Runs one server per binding address: new addresses get a configured and started
        /// server, servers of addresses no longer bound are stopped, and a changed port restarts
        /// the others. A failure on one address is reported and leaves the rest running.
        /// </summary>
        public void Reconfigure(SftpServerSettings settings)
        {
            // Waits without limit until no handler holds the reader lock, so the settings swap and
            // server changes never overlap a handler.
            _rwl.AcquireWriterLock(Timeout.Infinite);
            try
            {
                // Settings are swapped before any server work, so servers that keep running use
                // the new settings even if some starts fail.
                _settings = settings;
                // A null list is treated as empty, which still yields the loopback addresses from
                // GetBindingAddresses.
                var addresses = GetBindingAddresses(settings.BindingAddresses ?? new string[0]).ToList();

                // ToList snapshots the keys because entries are removed inside the loop.
                foreach (IPAddress address in _servers.Keys.Except(addresses).ToList())
                {
                    _servers[address].Stop();
                    _servers.Remove(address);
                }

                foreach (IPAddress address in addresses)
                {
                    try
                    {
                        // For an existing server only KeepAlives and the port are reapplied;
                        // timeout, cipher lists, FIPS and debug logging keep the values set at
                        // creation.
                        if (_servers.TryGetValue(address, out wodSSHDComClass server))
                        {
                            server.KeepAlives = settings.ClientAliveInterval;
                            if (server.Port != settings.PortNumber)
                            {
                                server.Stop();
                                server.Start(settings.PortNumber);
                            }
                            continue;
                        }

                        // Keys are loaded before Start, and the server is stored only after Start
                        // succeeds, so the dictionary holds only servers that started.
                        server = CreateServer(address, settings);
                        ReloadPrivateKey(server);
                        server.Start(settings.PortNumber);
                        _servers[address] = server;
                        LogWodData(server);
                    }
                    catch (Exception ex)
                    {
                        myLog.Error(string.Format("Can't start the server on {0}:{1}.", address, settings.PortNumber), ex);
                        // An existing server whose restart on a new port failed is dropped too, so
                        // the next Reconfigure creates a fresh server for that address.
                        _servers.Remove(address);
                        OnReconfigureError?.Invoke(ex, address);
                    }
                }
            }
            finally
            {
                _rwl.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Configures a new, unstarted server: binding, timeout and algorithm lists from
        /// ServiceSettings.Default, keep-alive from the passed settings, the FIPS flag, an optional
        /// debug log, and subscription of all handlers of this instance, so every server shares
        /// _settings and the lock.
        /// </summary>
        private wodSSHDComClass CreateServer(IPAddress address, SftpServerSettings settings)
        {
            var server = new wodSSHDComClass();
            server.BindIP = address.ToString();
            server.UseIPv6 = address.AddressFamily == AddressFamily.InterNetworkV6;
            server.Timeout = ServiceSettings.Default.Timeout;
            server.EncryptionList = ServiceSettings.Default.EncryptionList;
            server.HMacList = ServiceSettings.Default.HMacList;
            server.KeyExchangeList = ServiceSettings.Default.KeyExchangeList;
            server.KeepAlives = settings.ClientAliveInterval;

            // FIPS mode uses the OpenSSL FIPS module next to the service; it is announced once.
            server.FIPS = fipsMode;
            if (fipsMode && !isFipsModeInitialized)
            {
                myLog.InfoFormat("FIPS mode with the OpenSSL module configuration {0}.", GetOpenSslFipsModulePath());
                isFipsModeInitialized = true;
            }

            if (ServiceSettings.Default.EnableSshdLogging)
            {
                // Each server gets its own new file from GetSshdLogName while logging is enabled.
                server.DebugFile = GetSshdLogName();
            }

            // Handlers are subscribed here, before Reconfigure calls Start on the server.
            server.LoginPassword += sshd_LoginPassword;
            server.ServiceRequest += sshd_ServiceRequest;
            server.ServiceStart += sshd_ServiceStart;
            server.StateChanged += sshd_StateChanged;
            server.Disconnected += sshd_Disconnected;
            server.SftpUploadFile += sshd_SftpUploadFile;
            server.SftpDownloadFile += sshd_SftpDownloadFile;
            server.SftpDeleteFile += sshd_SftpDeleteFile;
            server.SftpMakeDir += sshd_SftpMakeDir;
            server.SftpRemoveDir += sshd_SftpRemoveDir;
            server.SftpListDir += sshd_SftpListDir;
            server.SftpRename += sshd_SftpRename;
            server.SftpProgress += sshd_SftpProgress;
            server.SftpTransferComplete += sshd_SftpTransferComplete;
            return server;
        }

        /// <summary>
        /// Restarts each running server with freshly loaded keys on the port it already uses, under
        /// the writer lock so no handler runs meanwhile; returns at once when nothing runs. An
        /// exception from one server ends the loop and reaches the caller, while servers handled
        /// before it stay restarted.
        /// </summary>
        public void ReloadPrivateKey()
        {
            if (_servers.Count == 0)
            {
                return;
            }

            _rwl.AcquireWriterLock(Timeout.Infinite);
            try
            {
                foreach (wodSSHDComClass server in _servers.Values)
                {
                    server.Stop();
                    ReloadPrivateKey(server);
                    server.Start(server.Port);
                }
            }
            finally
            {
                _rwl.ReleaseWriterLock();
            }
        }

        private void ReloadPrivateKey(wodSSHDComClass server)
        {
            // Loads or creates keys in the fixed order RSA, DSA, ECDSA; types not listed in the
            // Keys setting are skipped inside the overload.
            ReloadPrivateKey(server, SSHKeyTypes.SKT_RSA);
            ReloadPrivateKey(server, SSHKeyTypes.SKT_DSA);
            ReloadPrivateKey(server, SSHKeyTypes.SKT_EC_DSA);
        }

        /// <summary>
        /// Picks the configured length for keyType, returns early if the type is not in the
        /// comma-separated Keys setting, then loads the key file from the settings folder or, when
        /// none exists, generates a key of that length and saves it there for later starts.
        /// Example: Keys "rsa,ecdsa" loads or creates sftp.rsa and sftp.ecdsa and skips DSA.
        /// </summary>
        private void ReloadPrivateKey(wodSSHDComClass server, SSHKeyTypes keyType)
        {
            if (server == null)
            {
                throw new ArgumentNullException("server");
            }

            int keyLength;
            // Entries are matched exactly, with no trimming and case-sensitively, so "rsa, dsa"
            // enables rsa but not dsa.
            var keyTypes = ServiceSettings.Default.Keys.Split(',');

            switch (keyType)
            {
                case SSHKeyTypes.SKT_RSA:
                    keyLength = ServiceSettings.Default.RsaKeyLength;

                    if (!keyTypes.Any(x => x.Equals("rsa"))) return;
                    break;
                case SSHKeyTypes.SKT_DSA:
                    keyLength = ServiceSettings.Default.DsaKeyLength;

                    if (!keyTypes.Any(x => x.Equals("dsa"))) return;
                    break;
                case SSHKeyTypes.SKT_EC_DSA:
                    keyLength = ServiceSettings.Default.EcdsaKeyLength;

                    if (!keyTypes.Any(x => x.Equals("ecdsa"))) return;
                    break;
                default:
                    return;
            }

            string keyPath = GetPrivateKeyPath(keyType);

            if (File.Exists(keyPath))
            {
                // An existing file is loaded as it is; its key length is not compared with the
                // configured one.
                server.Keys.Load(keyPath);
            }
            else
            {
                try
                {
                    server.Keys.Generate(keyType, keyLength);
                    server.Keys.Save(keyType, keyPath);
                }
                catch (Exception ex)
                {
                    myLog.DebugFormat("Caught exception generating private key:{0}{1}", Environment.NewLine, ex);
                    // Rethrown after debug logging so the caller sees the failure; Reconfigure
                    // then reports the address through OnReconfigureError.
                    throw;
                }
            }
        }

        private string GetPrivateKeyPath(SSHKeyTypes keyType)
        {
            // Maps each supported key type to its fixed file name in the settings folder; the one
            // caller returns before reaching this for any other type.
            switch (keyType)
            {
                case SSHKeyTypes.SKT_RSA:
                    return System.IO.Path.Combine(fullPathToSettings, "sftp.rsa");
                case SSHKeyTypes.SKT_DSA:
                    return System.IO.Path.Combine(fullPathToSettings, "sftp.dsa");
                case SSHKeyTypes.SKT_EC_DSA:
                    return System.IO.Path.Combine(fullPathToSettings, "sftp.ecdsa");
            }

            throw new ApplicationException("Unsupported key type");
        }

        /// <summary>
        /// Stops each server, logging failures at debug level so the rest still get stopped, then
        /// drops the dictionary; a second call finds null and does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_servers != null)
            {
                foreach (wodSSHDComClass server in _servers.Values)
                {
                    try
                    {
                        server.Stop();
                    }
                    catch (Exception ex)
                    {
                        myLog.DebugFormat("Caught exception during dispose, calling Close() on wodSSHDComClass:{0}{1}", Environment.NewLine, ex);
                    }
                }
                _servers = null;
            }
        }

        private static IEnumerable<IPAddress> GetBindingAddresses(IEnumerable<string> strNets)
        {
            Dictionary<IPAddress, int> nets = ConvertNets(strNets);

            if (nets.ContainsKey(IPAddress.Any))
            {
                // After ConvertNets these keys are exactly IPAddress.Any and, with IPv6,
                // IPAddress.IPv6Any, so servers bind to all interfaces.
                return nets.Keys;
            }

            List<IPAddress> result = new List<IPAddress>();

            // An empty host name makes Dns.GetHostEntry resolve the local machine.
            foreach (IPAddress localAddress in Dns.GetHostEntry(String.Empty).AddressList)
            {
                foreach (IPAddress network in nets.Keys)
                {
                    if (BelongsToSubnet(localAddress, network, nets[network]))
                    {
                        if (!result.Contains(localAddress))
                        {
                            result.Add(localAddress);
                        }
                        // The break stops at the first matching network; the Contains check keeps
                        // an address the host lists twice from being added twice.
                        break;
                    }
                }
            }

            if (!result.Contains(IPAddress.Loopback))
            {
                result.Add(IPAddress.Loopback);
            }

            if (Socket.OSSupportsIPv6 && !result.Contains(IPAddress.IPv6Loopback))
            {
                result.Add(IPAddress.IPv6Loopback);
            }

            return result;
        }

        private static Dictionary<IPAddress, int> ConvertNets(IEnumerable<string> nets)
        {
            Dictionary<IPAddress, int> prefixLengths = new Dictionary<IPAddress, int>();

            foreach (string section in nets)
            {
                if (!string.IsNullOrEmpty(section) && section.Trim().Length != 0)
                {
                    IPAddress ipAddress = null;

                    if (section.Contains("/"))
                    {
                        // More than one '/' gives more than two items and the entry is ignored; a
                        // prefix that does not parse as a ushort, such as -1 or 70000, is ignored
                        // too.
                        string[] items = section.Split('/');

                        if (items.Length == 2 && IPAddress.TryParse(items[0], out ipAddress))
                        {
                            ushort cidrMask = 0;

                            if (ushort.TryParse(items[1], out cidrMask))
                            {
                                switch (ipAddress.AddressFamily)
                                {
                                    case AddressFamily.InterNetwork:
                                        cidrMask = Math.Min((ushort)32, cidrMask);
                                        break;
                                    case AddressFamily.InterNetworkV6:
                                        if (!Socket.OSSupportsIPv6)
                                        {
                                            // Inside the switch, continue moves straight to the
                                            // next entry of the foreach, so nothing is stored for
                                            // this one.
                                            continue;
                                        }
                                        cidrMask = Math.Min((ushort)128, cidrMask);
                                        break;
                                    default:
                                        continue;
                                }
                                prefixLengths[ipAddress] = cidrMask;
                            }
                        }
                    }
                    else
                    {

                        // Only the bare-address form is trimmed before parsing.
                        if (IPAddress.TryParse(section.Trim(), out ipAddress))
                        {
                            ushort cidrMask = 0;

                            switch (ipAddress.AddressFamily)
                            {
                                case AddressFamily.InterNetwork:
                                    cidrMask = 32;
                                    break;
                                case AddressFamily.InterNetworkV6:
                                    if (!Socket.OSSupportsIPv6)
                                    {
                                        continue;
                                    }
                                    cidrMask = 128;
                                    break;
                                default:
                                    continue;
                            }
                            prefixLengths[ipAddress] = cidrMask;
                        }
                    }
                }
            }

            if (prefixLengths.ContainsKey(IPAddress.Any) || prefixLengths.ContainsKey(IPAddress.IPv6Any))
            {
                prefixLengths.Clear();
                prefixLengths[IPAddress.Any] = 0;
                if (Socket.OSSupportsIPv6)
                {
                    prefixLengths[IPAddress.IPv6Any] = 0;
                }
            }

            return prefixLengths;
        }

        private static bool BelongsToSubnet(IPAddress addr, IPAddress net, int cidrMask)
        {
            // Values from ConvertNets are never negative, since they come from a ushort.
            cidrMask = Math.Abs(cidrMask);

            if (addr.AddressFamily != net.AddressFamily)
            {
                return false;
            }

            if (addr.AddressFamily == AddressFamily.InterNetwork)
            {
                cidrMask = Math.Min(cidrMask, 32);

                uint subnetMask = uint.MaxValue << (32 - cidrMask);
                byte[] bytes = net.GetAddressBytes();
                // GetAddressBytes returns network byte order; reversing it lets BitConverter on a
                // little-endian host read a number whose high bits are the first octet.
                Array.Reverse(bytes);
                uint ipnet = BitConverter.ToUInt32(bytes, 0);
                ipnet = subnetMask & ipnet;

                byte[] ipBytes = addr.GetAddressBytes();
                Array.Reverse(ipBytes);

                if ((BitConverter.ToUInt32(ipBytes, 0) & subnetMask) == ipnet)
                {
                    return true;
                }
            }
            else if (addr.AddressFamily == AddressFamily.InterNetworkV6)
            {
                cidrMask = Math.Min(cidrMask, 128);

                ulong subnetMaskHi = ulong.MaxValue;
                ulong subnetMaskLo = ulong.MaxValue;
                // The 128-bit mask is split in two: below /64 only the high half keeps bits, so
                // /48 gives 48 leading ones in the high mask and a zero low mask; from /64 up the
                // high half stays all ones and /96 shifts the low mask left by 32.
                if (cidrMask < 64)
                {
                    subnetMaskLo = 0;
                    subnetMaskHi = subnetMaskHi << (64 - cidrMask);
                }
                else
                {
                    subnetMaskLo = cidrMask == 64 ? 0UL : subnetMaskLo << (128 - cidrMask);
                }

                byte[] bytesNet = net.GetAddressBytes();
                // After reversal bytes 0 to 7 hold the last eight address bytes, so the first
                // UInt64 is the low half and the one at offset 8 the high half.
                Array.Reverse(bytesNet);
                ulong netLo = BitConverter.ToUInt64(bytesNet, 0);
                ulong netHi = BitConverter.ToUInt64(bytesNet, 8);
                netLo = netLo & subnetMaskLo;
                netHi = netHi & subnetMaskHi;

                byte[] bytes = addr.GetAddressBytes();
                Array.Reverse(bytes);
                ulong ipLo = BitConverter.ToUInt64(bytes, 0);
                ulong ipHi = BitConverter.ToUInt64(bytes, 8);

                if (((ipLo & subnetMaskLo) == netLo) && ((ipHi & subnetMaskHi) == netHi))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the session kind stored in user.Tag by sshd_ServiceRequest, or
        /// SessionNotLoggedIn while no transfer channel has been accepted.
        /// </summary>
        private static SessionType GetSessionType(SSHUser user)
        {
            SessionType sessionType = SessionType.SessionNotLoggedIn;
            if (user.Tag is SessionType)
            {
                sessionType = (SessionType)user.Tag;
            }

            return sessionType;
        }

        #endregion
    }
}
