/*
 * Represents one line of an area in the XML exchange data: its address, medium, domain address,
 * and the devices and segments that belong to it. XmlSerializer fills the attributes and child
 * lists first, and Area is still null at that point. AfterDeserialize then normalises empty
 * strings, sets Area, and passes the line on to each segment and device. Address and DomainAddress
 * only check against the area once Area is set. Code that builds a line instead calls AddDevice
 * and AddSegment, which set the child's parent before storing it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Lorvinor.EtsApps.AppFramework.Model;
using Lorvinor.Ets4Addins.ProjectDataExchange.XmlData.Properties;
using Knx.Ets.Common.Types.Enumerations;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
    [DebuggerDisplay("{AddressString} {Name} ({Id})")]
    public sealed class LineData
    {
        #region Fields

        /// <summary>
        /// Backing field for Address; the constructor writes it directly, so the setter's range and
        /// uniqueness checks do not run there.
        /// </summary>
        private byte _address;

        private ulong _domainAddress;

        #endregion

        #region Constructor

        /// <summary>
        /// Parameterless constructor needed by XmlSerializer; it starts with address 0, medium
        /// value 0 and domain address 0, and the serializer then assigns attributes through the
        /// setters while Area is still null.
        /// </summary>
        public LineData() : this(0, 0, 0)
        {
        }

        /// <summary>
        /// Assigns the fields directly, so an address above 15 or any domain address is stored
        /// without the checks the property setters make.
        /// </summary>
        public LineData(byte address, MediumTypeNumber mediumType, ulong domainAddress)
        {
            _address = address;
            MediumType = mediumType;
            _domainAddress = domainAddress;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// id
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Id")]
        public string Id { get; set; }

        /// <summary>
        /// name
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Name")]
        public string Name { get; set; }

        /// <summary>
        /// comment
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Description
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Description")]
        public string Description { get; set; }
        
        /// <summary>
        /// Because of DefaultValue, the serializer leaves this attribute out while the value equals
        /// Undefined.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("CompletionStatus")]
        [DefaultValue(CompletionStatus.Undefined)]
        public CompletionStatus CompletionStatus { get; set; }

        /// <summary>
        /// The serializer fills this get-only list by adding to the existing instance, one entry
        /// per DeviceInstance child element; AddDevice appends to the same list.
        /// </summary>
        [System.Xml.Serialization.XmlElement("DeviceInstance", Namespace = ProjectData.XmlNamespace)]
        public List<DeviceInstanceData> DevicesForSerialization { get; } = new List<DeviceInstanceData>();

        [System.Xml.Serialization.XmlElement("Segment", Namespace = ProjectData.XmlNamespace)]
        public List<SegmentData> SegmentsForSerialization { get; } = new List<SegmentData>();

        /// <summary>
        /// Read-only views over the same list objects, so they reflect AddDevice, AddSegment and
        /// RemoveDevice immediately.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public IReadOnlyCollection<DeviceInstanceData> Devices => DevicesForSerialization;

        /// <summary>
        /// Lazily yields the line's own devices first, then each segment's devices in segment
        /// order; the lists are read again on every enumeration.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public IEnumerable<DeviceInstanceData> AllDevices => Devices.Concat(Segments.SelectMany(s => s.Devices));

        [System.Xml.Serialization.XmlIgnore]
        public IReadOnlyCollection<SegmentData> Segments => SegmentsForSerialization;

        /// <summary>
        /// Set by SetParentData or AfterDeserialize and null until then, which turns off the area
        /// checks in Address and DomainAddress and makes FullAddress and AddressString throw.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public AreaData Area { get; private set; }

        [System.Xml.Serialization.XmlAttribute("Address")]
        public byte Address
        {
            get => _address;
            set
            {
                // Assigning the current value again does nothing and skips both checks, so a line
                // never collides with itself in the uniqueness test.
                if (_address != value)
                {
                    // Line addresses fit in four bits, 0 to 15; for example 16 throws here before
                    // the field changes.
                    if (value > 15)
                    {
                        throw new ArgumentOutOfRangeException(nameof(value), value, Resources.ValidationError_LineAddressRange);
                    }

                    // check if there is already a line with this address.
                    if (Area?.FindLine(value) != null)
                    {
                        // Reached only when the line already has an Area and that area returns a
                        // line for the new address; with no area, only the range is checked.
                        throw new ArgumentException(Resources.ValidationError_LineAddressUnique, nameof(value));
                    }
                    _address = value;
                }
            }
        }

        /// <summary>
        /// Line 1.1 -> 1.1.0; Area 4, Line 5 -> 4.5.0
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public IndividualAddress FullAddress => new IndividualAddress(
            Area.Address,
            Address,
            0
        );
        
        /// <summary>
        /// Converts the enum to and from text: "MT-" followed by its invariant decimal value, so a
        /// numeric value of 5 is written as "MT-5", and reading "MT-5" sets it back to 5.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute]
        public string MediumTypeRefId
        {
            get => string.Format(CultureInfo.InvariantCulture, "MT-{0}", (byte) MediumType);
            set
            {
                if (value == null || !value.StartsWith("MT-"))
                {
                    // A null value or one without the "MT-" prefix is rejected before parsing.
                    throw new ArgumentOutOfRangeException(nameof(value), value);
                }
                // A non-numeric suffix makes byte.Parse throw FormatException, and a value above
                // 255 throws OverflowException; the parsed number is cast without checking that it
                // is a defined MediumTypeNumber.
                var mt = byte.Parse(value.Substring("MT-".Length), CultureInfo.InvariantCulture);
                MediumType = (MediumTypeNumber) mt;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public MediumTypeNumber MediumType { get; set; }

        /// <summary>
        /// Only PL and RF count as open media; this decides whether DomainAddress is serialized.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool IsOpenMedium => MediumType == MediumTypeNumber.PL || MediumType == MediumTypeNumber.RF;

        [System.Xml.Serialization.XmlAttribute]
        public ulong DomainAddress
        {
            get => _domainAddress;
            set
            {
                // check allowed values
                if (Area != null && MediumType == MediumTypeNumber.PL)
                {
                    // The range 1 to 255 is enforced only for PL lines that already have an Area,
                    // using whatever MediumType holds at that moment; during deserialization Area
                    // is null, so any value is accepted.
                    if (value == 0 || value > 0xFF)
                    {
                        throw new ArgumentOutOfRangeException(nameof(value), value, Resources.ValidationError_DomainAddressRange);
                    }
                }

                _domainAddress = value;
            }
        }

        /// <summary>
        /// XmlSerializer finds this method by its name; the attribute is written only for PL or RF
        /// lines with a nonzero domain address, so a PL line with 0 leaves it out.
        /// </summary>
        public bool ShouldSerializeDomainAddress()
        {
            return IsOpenMedium && DomainAddress != 0;
        }
        #endregion

        #region Public Methods

        public void AddDevice(DeviceInstanceData dev)
        {
            if (dev == null)
            {
                throw new ArgumentNullException(nameof(dev));
            }

            // The device is linked to this line before it is stored; the list is not checked for
            // an existing entry.
            dev.SetParentLineData(this);
            DevicesForSerialization.Add(dev);
        }

        public void AddSegment(SegmentData segment)
        {
            if (segment == null)
            {
                throw new ArgumentNullException(nameof(segment));
            }

            segment.SetParentData(this);
            SegmentsForSerialization.Add(segment);
        }

        public bool RemoveDevice(DeviceInstanceData dev)
        {
            // The parent link is cleared only when the device was in this line's own list; a
            // device held by a segment, or a null argument, just returns false.
            if (DevicesForSerialization.Remove(dev))
            {
                dev.UnsetParent();
                return true;
            }

            return false;
        }

        public DeviceInstanceData FindDevice(byte address)
        {
            // Searches only the line's direct devices, not segment devices; devices without a
            // DeviceAddress never match, and the first match wins.
            return Devices.FirstOrDefault(d => d.DeviceAddress.HasValue && d.DeviceAddress.Value == address);
        }

        #endregion

        #region Internal

        /// <summary>
        /// Only a null area is rejected; this does not add the line to the area's list.
        /// </summary>
        internal void SetParentData(AreaData areaData)
        {
            if (areaData == null)
            {
                throw new ArgumentNullException(nameof(areaData));
            }

            Area = areaData;
        }

        /// <summary>
        /// Area 4, Line 5 -> 4.5
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public string AddressString => $"{Area.Address}.{Address}";

        public SegmentData FindSegment(byte number)
        {
            // Returns the first segment with that number, or null when none matches.
            return Segments.FirstOrDefault(d => d.Number == number);
        }

        internal void AfterDeserialize(DeserializationContext context, AreaData area)
        {
            // XmlSerializer reads an empty attribute as an empty string; these steps store null
            // instead, so an empty attribute and a missing one end up the same.
            if (Id == "")
            {
                Id = null;
            }
            if (Name == "")
            {
                Name = null;
            }
            if (Description == "")
            {
                Description = null;
            }
            if (Comment == "")
            {
                Comment = null;
            }

            // Area is set before the children are processed, so they see a line that already has
            // its area; a null area throws at area.Topology as soon as a device is reached.
            Area = area;
            foreach (var segment in Segments)
            {
                segment.AfterDeserialize(context, this);
            }

            foreach (var deviceInstanceData in Devices)
            {
                deviceInstanceData.AfterDeserialize(context, area.Topology, this, null);
            }
        }

        #endregion
    }
}
