/*
 * Entry point that runs the same SftpService either as a Windows service or, in an interactive
 * session, as a console app that stops on a keypress. It opens a console when interactive,
 * configures logging from the executable's .config file, and sets OPENSSL_CONF before the service
 * is built.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using ValteMex.Logging;

namespace ValteMex.Sftp.Service
{
	internal static class Program
	{
		private static readonly Log log = new Log(typeof(Program));

		[DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool AllocConsole();

		[DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool FreeConsole();

		private static void Main( string[] args )
		{
			// For an executable named Service.exe this yields Service.exe.config.
			string logConfigPath = $"{typeof(Program).Assembly.Location}.config";
			if ( Environment.UserInteractive )
			{
				AllocConsole();
			}
			Log.Configure(logConfigPath);
			AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
			log.Debug( "Main" );
			try
			{
				// An OPENSSL_CONF value already present in the process is left untouched.
				if( string.IsNullOrEmpty( Environment.GetEnvironmentVariable( "OPENSSL_CONF", EnvironmentVariableTarget.Process) ) )
				{
					log.Debug( "Configuring OPENSSL_CONF path to: " + AppDomain.CurrentDomain.BaseDirectory );
					Environment.SetEnvironmentVariable( "OPENSSL_CONF", AppDomain.CurrentDomain.BaseDirectory,
						EnvironmentVariableTarget.Process );
				}
				if ( Environment.UserInteractive )
				{
					log.Debug( "Running in user context" );
					var service = new SftpService();
					service.RunAsConsoleApp(args);
					FreeConsole();
				}
				else
				{
					log.Debug( "Running as a service" );
					ServiceBase.Run(new SftpService());
				}
			}
			catch (Exception ex)
			{
				log.Fatal($"{ex}");
				// Rethrown after logging, so a startup failure still ends the process.
				throw;
			}
		}

		private static void UnhandledExceptionHandler( object sender, UnhandledExceptionEventArgs e )
		{
			log.Fatal($"{e.ExceptionObject}");
		}
	}
}
