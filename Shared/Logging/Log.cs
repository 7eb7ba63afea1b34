/*
 * Wraps a log4net logger for one type and forwards each call unchanged. Configure loads the XML
 * configuration of appenders and levels that these loggers share.
 */
using System;
using System.IO;
using log4net;
using log4net.Config;

namespace ValteMex.Logging
{
	/// <summary>
	/// Named logger on log4net; the appenders and levels come from the file passed to Configure.
	/// </summary>
	public sealed class Log
	{
		private readonly ILog log;

		public Log(Type type)
		{
			// Loggers are named after the type, so configuration can set levels per class or
			// namespace.
			log = LogManager.GetLogger(type);
		}

		public static void Configure(string path)
		{
			XmlConfigurator.Configure(new FileInfo(path));
		}

		/// <summary>
		/// Lets callers skip building costly debug messages when debug output is off.
		/// </summary>
		public bool IsDebugEnabled => log.IsDebugEnabled;

		public void Debug(string message) => log.Debug(message);

		public void Info(string message) => log.Info(message);

		public void Fatal(string message) => log.Fatal(message);

		public void Warn(string message, Exception exception) => log.Warn(message, exception);

		public void Error(string message, Exception exception) => log.Error(message, exception);

		/// <summary>
		/// The Format calls leave formatting to log4net, which formats only when the level is
		/// enabled.
		/// </summary>
		public void DebugFormat(string format, params object[] args) => log.DebugFormat(format, args);

		public void InfoFormat(string format, params object[] args) => log.InfoFormat(format, args);

		public void WarnFormat(string format, params object[] args) => log.WarnFormat(format, args);

		public void ErrorFormat(string format, params object[] args) => log.ErrorFormat(format, args);
	}
}
