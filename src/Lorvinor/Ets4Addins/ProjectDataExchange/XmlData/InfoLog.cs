using System;
using System.Xml.Serialization;

using Lorvinor.EtsApps.AppFramework.Model;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
	/// <summary>
	/// A log entry that is serialized with the project data.
	/// </summary>
	public sealed class InfoLog
	{
		/// <summary>
		/// Helper constructor for serialization
		/// </summary>
		public InfoLog()
		{
			this.LogSeverity = LogSeverity.Info;
			this.LogText = string.Empty;
			// The parameterless constructor leaves LogTime at DateTime.MinValue; only the other
			// constructor stamps the current local time.
			this.LogTime = default;
		}

		public InfoLog(LogSeverity logSeverity, string text)
		{
			this.LogSeverity = logSeverity;
			this.LogText = text;
			this.LogTime = DateTime.Now;
		}

        public override string ToString() => $"{this.LogSeverity}\t {this.LogTime}\t {this.LogText}";

		[XmlAttribute]
		public LogSeverity LogSeverity { get; set; }
		[XmlAttribute]
		public string LogText { get; set; }
		[XmlAttribute]
		public DateTime LogTime { get; set; }

		/// <summary>
		/// Gets or sets the ets object referenced by this (delegate for getting it)
		/// </summary>
		[XmlIgnore]
		internal Func<IEtsObject> EtsObject { get; set; }
	}
}
