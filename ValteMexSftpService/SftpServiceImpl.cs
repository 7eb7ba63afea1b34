/*
 * Runs the SFTP listener and keeps it in step with files beside the settings file. Start reads the
 * settings, builds and configures the listener, applies permissions to the settings file and
 * begins watching its directory. A file event for a private key or the settings file restarts a
 * delay timer. When the timer elapses, the key is reloaded or the settings are reread and passed
 * to Reconfigure. Each handler logs its failures and reports them through the error events instead
 * of throwing, and the finished events report success.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Timers;
using ValteMex.Logging;
using ValteMex.Sftp.Shared;

namespace ValteMex.Sftp.Service
{
	public sealed class SftpServiceImpl
	{
		private static readonly Log log = new Log(typeof(SftpServiceImpl));

		/// <summary>
		/// Time of the last accepted settings-file event. MinValue lets the first event through.
		/// </summary>
		private DateTime _lastSettingsChange = DateTime.MinValue;
		private DateTime _lastPrivateKeyChange = DateTime.MinValue;
		private FileSystemWatcher _fsWatcher;
		private IListener _listener;
		private readonly Func<SftpServerSettings, IListener> listenerFactory;
		private Timer _tmrKeyReload;
		private Timer _tmrSettingsReload;
		private readonly ISettingsPermissionApplier settingsPermissionApplier;
		private readonly ISftpConstants sftpConstants;
		private readonly ISettingsProvider settingsProvider;
		private readonly IFipsHelper fipsHelper;

		public SftpServiceImpl(
			Func<SftpServerSettings, IListener> listenerFactory,
			ISftpConstants sftpConstants,
			ISettingsPermissionApplier settingsPermissionApplier,
			ISettingsProvider settingsProvider,
			IFipsHelper fipsHelper)
		{
			this.listenerFactory = listenerFactory ?? throw new ArgumentNullException(nameof(listenerFactory));
			this.sftpConstants = sftpConstants ?? throw new ArgumentNullException(nameof(sftpConstants));
			this.settingsPermissionApplier =
				settingsPermissionApplier ?? throw new ArgumentNullException(nameof( settingsPermissionApplier ));
            this.settingsProvider = settingsProvider ?? throw new ArgumentNullException(nameof( settingsProvider ));
		    this.fipsHelper = fipsHelper ?? throw new ArgumentNullException(nameof(fipsHelper));
			// Both timers use SettingsReloadWait as their delay. Each accepted file event restarts
			// the countdown, so the reload runs only after that long passes without a new accepted
			// event.
			_tmrKeyReload = new Timer();
			_tmrKeyReload.Interval = sftpConstants.SettingsReloadWait.TotalMilliseconds;
			_tmrKeyReload.Elapsed += OnKeyReload;
			_tmrSettingsReload = new Timer();
			_tmrSettingsReload.Interval = sftpConstants.SettingsReloadWait.TotalMilliseconds;
			_tmrSettingsReload.Elapsed += OnSettingsReload;
		}

		public event Action<SftpServiceImpl, Exception> OnKeyReloadError;
		public event Action<SftpServiceImpl> KeyReloadFinished;
		public event Action<SftpServiceImpl, Exception> OnSettingsReloadError;
		public event Action<SftpServiceImpl> SettingsReloadFinished;
		public event Action<SftpServiceImpl, Exception> OnFileChangedError;
		public event Action<SftpServiceImpl> FileChangedFinished;

		public void Start()
		{
		    log.Debug( "OnStart()" );
		    log.InfoFormat( "{0} {1} {2}", LogMessageType.Helper, SessionType.Unknown, "Starting..." );
            // Errors reading settings are logged in ReadSettings and propagate out of Start, so
            // the service fails to start.
            var settings = ReadSettings();
			_listener = listenerFactory( settings );
			_listener.Reconfigure( settings );
			var fullPathToSettingsFile = sftpConstants.GetFullPathToSettings();
			if( File.Exists( fullPathToSettingsFile ) )
			{
				// Skipped when the file is absent, but the watcher below is still created on its
				// directory.
				settingsPermissionApplier.Apply( fullPathToSettingsFile );
			}
			// The whole directory is watched, and FileChangedHandler filters the events by file
			// name.
			_fsWatcher = new System.IO.FileSystemWatcher(System.IO.Path.GetDirectoryName(fullPathToSettingsFile));
			_fsWatcher.NotifyFilter = NotifyFilters.FileName	| NotifyFilters.Attributes | NotifyFilters.Size 
                                      | NotifyFilters.LastWrite	| NotifyFilters.CreationTime | NotifyFilters.Security;
			_fsWatcher.Changed += FileChangedHandler;
            _fsWatcher.Deleted += FileChangedHandler;
            _fsWatcher.Created += FileChangedHandler;
			_fsWatcher.Renamed += FileRenamedHandler;
			_fsWatcher.EnableRaisingEvents = true;
		    log.InfoFormat( "{0} {1} {2}", LogMessageType.Helper, SessionType.Unknown, fipsHelper.IsFipsEnabled( settings ) 
		        ? "Started in FIPS compliant mode (only SSH2 is allowed)." 
		        : "Started" );
            log.Debug( "OnStart() finished." );
		}

		public void Stop()
		{
			log.Debug("OnStop()");
			if (_tmrKeyReload != null)
			{
				_tmrKeyReload.Stop();
				_tmrKeyReload.Elapsed -= OnKeyReload;
				_tmrKeyReload.Dispose();
				_tmrKeyReload = null;
			}
			if (_tmrSettingsReload != null)
			{
				_tmrSettingsReload.Stop();
				_tmrSettingsReload.Elapsed -= OnSettingsReload;
				_tmrSettingsReload.Dispose();
				_tmrSettingsReload = null;
			}
			if (_fsWatcher != null)
			{
				_fsWatcher.EnableRaisingEvents = false;
				_fsWatcher.Changed -= FileChangedHandler;
				_fsWatcher.Dispose();
				_fsWatcher = null;
			}

			_listener?.Dispose();
			_listener = null;

			log.InfoFormat( "{0} {1} {2}", LogMessageType.Helper,  SessionType.Unknown, "Stopped service." );
			log.DebugFormat("OnStop() finished.");
		}

	    private void OnKeyReload( object sender, ElapsedEventArgs e )
	    {
			try
			{
				// The timer repeats by default, so it is stopped first to make each restart
				// produce a single reload.
				_tmrKeyReload.Stop();
				// Watcher events are suspended while the key reloads, so file activity during the
				// reload does not queue another reload. The finally block restores them even if
				// the reload throws.
				_fsWatcher.EnableRaisingEvents = false;
				try
				{
					_listener.ReloadPrivateKey();
				}
				finally
				{
					_fsWatcher.EnableRaisingEvents = true;
				}
				log.InfoFormat( "{0} {1} {2}", LogMessageType.Helper, SessionType.Unknown, "Reloaded private key." );
				KeyReloadFinished?.Invoke(this);
			}
			catch ( Exception ex )
			{
				log.Error( "Error on key reload.", ex );
				OnKeyReloadError?.Invoke(this, ex);
			}
	    }

	    private void OnSettingsReload( object sender, ElapsedEventArgs e )
	    {
		    try
		    {
			    // Stopped first for the same single-shot reason as the key timer.
			    _tmrSettingsReload.Stop();
                var settings = ReadSettings();
                _listener.Reconfigure( settings );
                log.InfoFormat( "{0} {1} {2}", LogMessageType.Helper, SessionType.Unknown, "Settings reloaded." );
                SettingsReloadFinished?.Invoke(this);
			}
			catch ( Exception ex )
			{
				log.Error( "Error on settings reload.", ex );
				OnSettingsReloadError?.Invoke(this, ex);
			}
	    }

		private void FileRenamedHandler(object sender, RenamedEventArgs e)
		{
			// The event is processed under both the new and the old name, so renaming a file onto
			// a watched name or away from one both schedule a reload.
			FileChangedHandler(sender, e);
			FileChangedHandler(sender, new FileSystemEventArgs( e.ChangeType, Path.GetFullPath(e.OldFullPath), Path.GetFileName(e.OldFullPath) ) );
		}

		private void FileChangedHandler(object sender, FileSystemEventArgs e)
		{
			try
			{
				// Equals here is an ordinal, case-sensitive comparison of the bare file name
				// against the configured names.
				if(Path.GetFileName(e.FullPath).Equals(sftpConstants.PrivateKeyFilenameRsa)
					|| Path.GetFileName(e.FullPath).Equals(sftpConstants.PrivateKeyFilenameDsa)
					|| Path.GetFileName(e.FullPath).Equals(sftpConstants.PrivateKeyFilenameEcdsa))
				{
					var now = DateTime.Now;
					// Ignores events within one second of the last accepted one. If the last event
					// was accepted at 0.0 s, an event at 0.4 s returns early, while one at 1.2 s
					// restarts the timer. An ignored event does not raise FileChangedFinished.
					if (_lastPrivateKeyChange.AddSeconds(1).CompareTo(now) > 0)
					{
						return;
					}
					_lastPrivateKeyChange = now;
					_tmrKeyReload.Stop();
					// Stop then Start restarts the countdown from the full interval.
					_tmrKeyReload.Start();
					// Whole seconds, truncated: an interval of 2500 ms is logged as 2.
					var seconds = (int)(_tmrKeyReload.Interval / 1000);
					log.InfoFormat( "{0} {1} {2}", LogMessageType.Helper, SessionType.Unknown, "Detected change in private key file; reloading private key in " + seconds + " seconds." );
				}
				else if (Path.GetFileName(e.FullPath).Equals(sftpConstants.SettingsFilename))
				{
					var now = DateTime.Now;
					if (_lastSettingsChange.AddSeconds(1).CompareTo(now) > 0)
					{
						return;
					}
					_lastSettingsChange = now;
					_tmrSettingsReload.Stop();
					_tmrSettingsReload.Start();
					var seconds = (int)(_tmrSettingsReload.Interval / 1000);
					log.InfoFormat( "{0} {1} {2}", LogMessageType.Helper, SessionType.Unknown, "Detected change in settings file; reloading settings in " + seconds + " seconds." );
				}
				// Also raised for files that match neither name.
				FileChangedFinished?.Invoke(this);
			}
			catch ( Exception ex )
			{
				log.Error( "Error on file change.", ex );
				OnFileChangedError?.Invoke(this, ex);
			}
		}

        /// <summary>
        /// Logs a FormatException as a parse error and any other exception as a load error, then
        /// rethrows either one unchanged.
        /// </summary>
        private SftpServerSettings ReadSettings()
        {
            try
            {
                return settingsProvider.ReadSettings();
            }
            catch( FormatException ex )
            {
                log.Error("Error parsing settings.", ex);
                throw;
            }
            catch ( Exception ex )
            {
                log.Error("Error loading settings.", ex);
                throw;
            }
        }
	}
}
