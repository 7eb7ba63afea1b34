/*
 * Adapts the Log class to IScpServerLogger, forwarding error and info messages to a Log created
 * for the type argument T.
 */
using ValteMex.Logging;
using ValteMex.Sftp.Shared;

namespace ValteMex.Sftp.Service
{
    internal sealed class LoggerWrap<T> : IScpServerLogger
    {
        private readonly Log logger = new Log( typeof( T ) );

        public void Error( string msg, System.Exception exception )
        {
            logger.Error( msg, exception );
        }

        public void Info( string msg )
        {
            logger.Info( msg );
        }
    }
}
