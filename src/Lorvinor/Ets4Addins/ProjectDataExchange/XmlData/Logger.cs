/*
 * Passes error, warning and info messages on to one static log4net logger, so every Logger
 * instance writes through the same shared ILog and holds no state of its own.
 */
using System;
using log4net;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
    /// <summary>
    /// Writes the messages of the exchange data to the application's log4net log.
    /// </summary>
    internal class Logger
    {
        /// <summary>
        /// Named after ProjectData, so entries from all callers appear under that one logger's
        /// name.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(ProjectData));

        public void Error(Exception ex) => Log.Error(ex.Message, ex);

        public void Error(string text) => Log.Error(text);

        public void Warn(string text) => Log.Warn(text);

        public void InfoFormat(string format, params object[] args) => Log.InfoFormat(format, args);

        public void WarnFormat(string format, params object[] args) => Log.WarnFormat(format, args);

        public void ErrorFormat(string format, params object[] args) => Log.ErrorFormat(format, args);
    }
}
