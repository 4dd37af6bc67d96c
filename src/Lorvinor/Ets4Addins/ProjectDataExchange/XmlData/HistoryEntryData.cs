using System;
using System.Xml.Serialization;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
	/// <summary>
	/// Represents one entry in the history of the last export/imports
	/// </summary>
	public sealed class HistoryEntryData
	{
		/// <summary>
		/// Gets or sets the date for this of entry
		/// </summary>
		[XmlAttribute("Date")]
		public DateTime Date { get; set; }

		/// <summary>
		/// Gets or sets the user
		/// </summary>
		[XmlAttribute("User")]
		public string User { get; set; }

		/// <summary>
		/// Gets or sets the actual history content
		/// </summary>
		[XmlAttribute("Text")]
		public string Text { get; set; } = "";
	}
}
