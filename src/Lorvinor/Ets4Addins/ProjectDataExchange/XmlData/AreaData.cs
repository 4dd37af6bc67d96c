/*
 * Represents one area of the topology for XML exchange: its lines, an address from 0 to 15, text
 * fields and a link back to its TopologyData. AddLine sets each line's parent before storing it.
 * After XmlSerializer fills the object, AfterDeserialize must be called to turn empty strings into
 * null, set Topology and pass the call on to every line.
 */
using Lorvinor.Ets4Addins.ProjectDataExchange.XmlData.Properties;
using Knx.Ets.Common.Types.Enumerations;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
    [DebuggerDisplay("{Address} {Name} ({Id})")]
    public sealed class AreaData
    {
        private byte _address;

        [XmlAttribute("Id")]
        public string Id { get; set; }
        [XmlAttribute("Name")]
        public string Name { get; set; }
        [XmlAttribute]
        public string Comment { get; set; }
        [XmlAttribute("Description")]
        public string Description { get; set; }
        [XmlAttribute]
        [DefaultValue(CompletionStatus.Undefined)]
        public CompletionStatus CompletionStatus { get; set; }

        /// <summary>
        /// Chains to the byte constructor with address 0, so a deserialized area stays at 0 until
        /// the Address attribute is read.
        /// </summary>
        public AreaData()
            : this(0)
        {
        }

        private readonly List<LineData> _lines = new List<LineData>();

        public AreaData(byte address)
        {
            _address = address;
        }

        /// <summary>
        /// XmlSerializer fills this get-only list by adding to the instance the getter returns, so
        /// _lines must never be null.
        /// </summary>
        [XmlElement("Line", Namespace = "http://www.dds2ets.example/dds2ets/0/1")]
        public List<LineData> LinesForSerialization
        {
            get { return _lines; }
        }

        [XmlIgnore]
        public IReadOnlyCollection<LineData> Lines
        {
            get { return LinesForSerialization; }
        }

        [XmlIgnore]
        public IEnumerable<DeviceInstanceData> AllDevices
        {
            get
            {
                return Lines.SelectMany(l => l.AllDevices);
            }
        }

        [XmlIgnore]
        public TopologyData Topology { get; private set; }

        [XmlAttribute("Address")]
        public byte Address
        {
            get { return _address; }
            set
            {
                // Assigning the current value skips both checks, so an area is never rejected as
                // clashing with itself.
                if (_address != value)
                {
                    // The limit of 15 fits the four bits the area takes in an individual address,
                    // which Conversions shifts by 12.
                    if (value > 15) throw new ArgumentOutOfRangeException(nameof(value), value, Resources.ValidationError_AreaAddressRange);
                    // Runs only once Topology is set. While the serializer fills the object,
                    // Topology is null and any in-range address is accepted.
                    if (Topology != null && Topology.FindArea(value) != null) throw new ArgumentException(Resources.ValidationError_AreaAddressUnique, nameof(value));
                    _address = value;
                }
            }
        }

        public void AddLine(LineData line)
        {
            if (line == null) throw new ArgumentNullException(nameof(line));
            line.SetParentData(this);
            LinesForSerialization.Add(line);
        }

        public LineData FindLine(byte address)
        {
            return Lines.FirstOrDefault(l => l.Address == address);
        }

        internal void SetParentData(TopologyData topology)
        {
            if (topology == null) throw new ArgumentNullException(nameof(topology));
            Topology = topology;
        }

        internal void AfterDeserialize(DeserializationContext context, TopologyData topology)
        {
            // Empty attributes read back as empty strings; turning them into null lets callers
            // test for a missing value in one way.
            if (Id == "") Id = null;
            if (Name == "") Name = null;
            if (Description == "") Description = null;
            if (Comment == "") Comment = null;
            Topology = topology;
            foreach (LineData line in Lines)
            {
                line.AfterDeserialize(context, this);
            }
        }
    }
}
