using Lorvinor.EtsApps.AppFramework.Model;

using Knx.Ets.Common.Types.Enumerations;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
    /// <summary>
    /// Data from ETS <see cref="ITrade"/>.
    /// </summary>
    [DebuggerDisplay("{Name} ({Id})")]
    public sealed class TradeData
    {
        private List<TradeData> _trades;
        private List<DeviceInstanceRefData> _deviceInstanceRefs;

        /// <summary>
        /// Gets or sets the id of the tread. Must be unique across the project.
        /// </summary>
        [XmlAttribute("Id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the name of the trade.
        /// </summary>
        [XmlAttribute("Name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the comment text.
        /// </summary>
        [XmlAttribute("Comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Gets or sets the description text.
        /// </summary>
        [XmlAttribute("Description")]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the completion status.
        /// </summary>
        [XmlAttribute("CompletionStatus")]
        [DefaultValue(CompletionStatus.Undefined)]
        public CompletionStatus CompletionStatus { get; set; }

        /// <summary>
        /// Gets or sets the Number.
        /// </summary>
        [XmlAttribute]
        public string Number { get; set; }

        /// <summary>
        /// Gets the parent installation.
        /// </summary>
        [XmlIgnore]
        public InstallationData InstallationData { get; private set; }

        /// <summary>
        /// Gets the parent <see cref="TradeData"/>.
        /// </summary>
        [XmlIgnore]
        public TradeData ParentTradeData { get; private set; }

        internal void SetParentData(InstallationData installation, TradeData parent)
        {
            if (installation == null)
            {
                throw new ArgumentNullException(nameof(installation));
            }

            this.InstallationData = installation;
            this.ParentTradeData = parent;

            if (_trades != null)
            {
                foreach (var trade in Trades)
                {
                    // The assignment makes this trade the parent of each child; the parameter is
                    // not read afterwards.
                    trade.SetParentData(installation, parent = this);
                }
            }
        }

        /// <summary>
        /// Gets the list of trades only for (de-)serialization.
        /// </summary>
        [XmlElement("Trade", Namespace = Namespaces.Dds2EtsXmlNamespace)]
        public List<TradeData> TradesForSerialization => _trades ?? (_trades = new List<TradeData>());

        /// <summary>
        /// Gets references to trades.
        /// </summary>
        [XmlIgnore]
        public IReadOnlyCollection<TradeData> Trades => TradesForSerialization;

        /// <summary>
        /// Uses this trade's installation, so a trade not yet attached passes null and the child's
        /// SetParentData throws.
        /// </summary>
        internal void AddTrade(TradeData tradeData)
        {
            if (tradeData == null)
            {
                throw new ArgumentNullException(nameof(tradeData));
            }

            // Duplicate check uses reference equality for TradeData, so another object with the
            // same Id is still added.
            if (!Trades.Contains(tradeData))
            {
                tradeData.SetParentData(this.InstallationData, this);
                TradesForSerialization.Add(tradeData);
            }
        }

        /// <summary>
        /// Gets the list of references to <see cref="DeviceInstanceData"/>s. Only for (de-)serialization.
        /// </summary>
        [XmlElement("DeviceInstanceRef", Namespace = Namespaces.Dds2EtsXmlNamespace)]
        public List<DeviceInstanceRefData> DeviceInstanceRefsForSerialization => _deviceInstanceRefs ?? (_deviceInstanceRefs = new List<DeviceInstanceRefData>());

        /// <summary>
        /// Gets references to devices.
        /// </summary>
        [XmlIgnore]
        public List<DeviceInstanceRefData> DeviceInstanceRefs => DeviceInstanceRefsForSerialization;

        internal void AddDeviceInstanceRef(DeviceInstanceRefData deviceInstanceRefData)
        {
            if (deviceInstanceRefData == null)
            {
                throw new ArgumentNullException(nameof(deviceInstanceRefData));
            }

            if (!DeviceInstanceRefs.Contains(deviceInstanceRefData))
            {
                deviceInstanceRefData.SetParentData(this);
                DeviceInstanceRefsForSerialization.Add(deviceInstanceRefData);
            }
        }

        /// <summary>
        /// Returns the the trade name including its parent names qith a "/" as delimiter.
        /// </summary>
        [XmlIgnore]
        public string FullText 
        {
           get
           {
               var trades = new List<string>();
               // A null name adds an empty segment, so a nameless trade still holds its place
               // between delimiters.
               trades.Add(this.Name ?? "");
               var parent = ParentTradeData;
               // Walks up to the root, then reverses, so the result reads from root to this trade,
               // for example "Electrical/Lighting/Floor 1".
               while (parent != null)
               {
                    trades.Add(parent.Name ?? "");
                   parent = parent.ParentTradeData;
               }

               trades.Reverse();

               var fullText = new StringBuilder();
               foreach (var single in trades)
               {
                   // The delimiter is added only once text exists, so a leading empty name yields
                   // no leading "/".
                   fullText.AppendFormat("{0}{1}", fullText.Length > 0 ? "/" : "", single);
               }

                return fullText.ToString();
            }
        }

        [XmlIgnore]
        internal Func<IEtsObject> EtsObject { get; set; }

        /// <summary>
        /// Relinks after loading: empty attributes become null, then children and device references
        /// get their parents.
        /// </summary>
        internal void AfterDeserialize(DeserializationContext context, InstallationData installation, TradeData parent)
        {
            if (this.Id == "")
            {
                this.Id = null;
            }

            if (this.Name == "")
            {
                this.Name = null;
            }

            if (this.Number == "")
            {
                this.Number = null;
            }

            if (this.Description == "")
            {
                this.Description = null;
            }

            if (this.Comment == "")
            {
                this.Comment = null;
            }

            this.InstallationData = installation;
            this.ParentTradeData = parent;

            if (_trades != null)
            {
                foreach (var trade in Trades)
                {
                    // The assignment passes this trade as the parent of every child.
                    trade.AfterDeserialize(context, installation, parent = this);
                }
            }

            if (_deviceInstanceRefs != null)
            {
                foreach (var deviceInstanceRef in DeviceInstanceRefs)
                {
                    deviceInstanceRef.AfterSerialize(context, this);
                }
            }
        }
    }
}
