using Knx.Ets.Common.Types.Enumerations;

using Lorvinor.Ets4Addins.ProjectDataExchange.XmlData.Properties;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
    /// <summary>
    /// Contains project information. Currently only serves this meta data.
    /// </summary>
    public sealed class ProjectInformationData
    {
        /// <summary>
        /// Created on first access so an object never given history entries keeps this null and
        /// writes no HistoryEntries element.
        /// </summary>
        private List<HistoryEntryData> _historyEntries;
        private string _id;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProjectInformationData"/> class.
        /// </summary>
        public ProjectInformationData()
        {
            // Matches the DefaultValue attribute on CompletionStatus, so an untouched instance
            // omits the attribute when serialized.
            this.CompletionStatus = CompletionStatus.Undefined;
        }

        /// <summary>
        /// Gets the list of <see cref="HistoryEntryData"/>.
        /// </summary>
        [XmlArray("HistoryEntries", IsNullable = false)]
        [XmlArrayItem("HistoryEntry", IsNullable = false)]
        public List<HistoryEntryData> HistoryEntries => _historyEntries ?? (_historyEntries = new List<HistoryEntryData>());

        /// <summary>
        /// Indicates whether is any history entry in the history entries list.
        /// </summary>
        /// <returns>True, if there are entries to serialize. Otherwize false.</returns>
        public bool ShouldSerializeHistoryEntries() => _historyEntries != null && _historyEntries.Any();

        /// <summary>
        /// Gets or sets the id of the project.
        /// </summary>
        [XmlIgnore]
        public string Id
        {
            get => _id;
            set
            {
                // An empty string is stored as null, so Id never holds "" and the prefix check
                // below can rely on null meaning unset.
                _id = value == "" ? null : value;
                // A "P-" prefix is stripped for ProjectId; for example "P-0123" gives ProjectId
                // "0123" while Id keeps "P-0123".
                if (_id != null && _id.StartsWith("P-"))
                {
                    ProjectId = _id.Substring(2);
                }
                else
                {
                    // Uses the raw value, so an empty input sets ProjectId to "" although Id
                    // becomes null.
                    ProjectId = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the group address style.
        /// </summary>
        [XmlAttribute("GroupAddressStyle")]
        public GroupAddressStyle GroupAddressStyle { get; set; }

        /// <summary>
        /// Gets or sets the project number.
        /// </summary>
        [XmlAttribute("ProjectNumber")]
        public string ProjectNumber { get; set; }

        /// <summary>
        /// Gets or sets the contract number.
        /// </summary>
        [XmlAttribute("ContractNumber")]
        public string ContractNumber { get; set; }

        /// <summary>
        /// Gets or sets the start of the project.
        /// </summary>
        [XmlAttribute("ProjectStart")]
        public DateTime ProjectStart { get; set; }

        /// <summary>
        /// Indicates whether <see cref="ProjectStart"/> should be serialized.
        /// </summary>
        /// <returns>True, if <see cref="ProjectStart"/> has been set. Otherwize false.</returns>
        public bool ShouldSerializeProjectStart() => ProjectStart != default(DateTime);

        /// <summary>
        /// Gets or sets the end of the project.
        /// </summary>
        [XmlAttribute("ProjectEnd")]
        public DateTime ProjectEnd { get; set; }

        /// <summary>
        /// Indicates whether <see cref="ProjectEnd"/> should be serialized.
        /// </summary>
        /// <returns>True, if <see cref="ProjectEnd"/> has been set. Otherwize false.</returns>
        public bool ShouldSerializeProjectEnd() => ProjectEnd != default(DateTime);

        /// <summary>
        /// Gets or sets the last modified date of the project.
        /// </summary>
        [XmlAttribute("LastModified")]
        public DateTime LastModified { get; set; }

        /// <summary>
        /// Indicates whether <see cref="LastModified"/> should be serialized.
        /// </summary>
        /// <returns>True, if <see cref="LastModified"/> has been set. Otherwize false.</returns>
        public bool ShouldSerializeLastModified() => LastModified != default(DateTime);

        /// <summary>
        /// Gets or sets the name of the project.
        /// </summary>
        [XmlAttribute("Name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the comment of the project.
        /// </summary>
        [XmlAttribute("Comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Gets or sets the completion status.
        /// </summary>
        [XmlAttribute("CompletionStatus")]
        [DefaultValue(CompletionStatus.Undefined)]
        public CompletionStatus CompletionStatus { get; set; }

        /// <summary>
        /// Gets or sets the project id.
        /// </summary>
        [XmlAttribute("ProjectId")]
        public string ProjectId { get; set; }

        /// <summary>
        /// Gets or sets the project guid.
        /// </summary>
        [XmlAttribute("ProjectGuid")]
        public string ProjectGuid { get; set; }

        /// <summary>
        /// Gets or sets the active project language as it is defined at EtsProjectInfoData to determine whether product data are available.
        /// </summary>
        [XmlAttribute]
        public string ProductDataLanguage { get; set; }

        /// <summary>
        /// Nothing to relink here; kept so the project can call the same after-load step on every
        /// part.
        /// </summary>
        internal void AfterDeserialize(DeserializationContext context, ProjectData project)
        {
        }

        /// <summary>
        /// Adds a <see cref="HistoryEntryData"/> to the history entries list.
        /// </summary>
        /// <param name="historyEntryData">The <see cref="HistoryEntryData"/>.</param>
        internal void AddHistoryEntry(HistoryEntryData historyEntryData)
        {
            // Null is rejected rather than stored, so consumers of HistoryEntries never meet a
            // null element.
            if (historyEntryData == null)
            {
                throw new ArgumentNullException(nameof(historyEntryData));
            }

            // Contains uses the entry type's equality, so adding the same entry twice keeps a
            // single copy.
            if (!HistoryEntries.Contains(historyEntryData))
            {
                HistoryEntries.Add(historyEntryData);
            }
        }
    }
}
