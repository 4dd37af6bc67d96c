using Lorvinor.EtsApps.AppFramework.Model;

using Knx.Ets.Common.Types.Enumerations;

using Lorvinor.Ets4Addins.ProjectDataExchange.XmlData.Properties;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
    /// <summary>
    /// Data from ETS <see cref="ISegment"/>.
    /// </summary>
    [DebuggerDisplay("{Number} {Name} ({Id})")]
    public sealed class SegmentData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SegmentData"/> class.
        /// </summary>
        public SegmentData()
            : this(0, 0, 0)
        {
        }

        /// <summary>
        /// Readonly and created up front, so Devices is never null and the serializer fills this
        /// same list.
        /// </summary>
        private readonly List<DeviceInstanceData> _devices = new List<DeviceInstanceData>();
        /// <summary>
        /// Kept in a field so the constructor can set it without the PL range check in the
        /// DomainAddress setter.
        /// </summary>
        private ulong _domainAddress;
        private byte _number;

        /// <summary>
        /// Initializes a new instance of the <see cref="SegmentData"/> class.
        /// </summary>
        /// <param name="number">The number.</param>
        /// <param name="mediumType">The medium type.</param>
        /// <param name="domainAddress">The domain address.</param>
        public SegmentData(byte number, MediumTypeNumber mediumType, ulong domainAddress)
        {
            // Assigned directly, bypassing the range and uniqueness checks of the Number setter.
            _number = number;
            MediumType = mediumType;
            _domainAddress = domainAddress;
        }

        /// <summary>
        /// Gets the list of devices.
        /// </summary>
        [XmlElement("DeviceInstance", Namespace = Namespaces.Dds2EtsXmlNamespace)]
        public List<DeviceInstanceData> DevicesForSerialization => _devices;

        /// <summary>
        /// Gets readonly list of devices.
        /// </summary>
        [XmlIgnore]
        public IReadOnlyCollection<DeviceInstanceData> Devices => DevicesForSerialization;

        /// <summary>
        /// Gets or sets the id of the segment.
        /// </summary>
        [XmlAttribute("Id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        [XmlAttribute("Name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the number.
        /// </summary>
        [XmlAttribute("Number")]
        public byte Number
        {
            get => _number;
            set
            {
                // Setting the current value again is a no-op, so it is not rejected as a duplicate
                // of itself.
                if (!_number.Equals(value))
                {
                    // Segment numbers are limited to 0..127 even though the type allows up to 255.
                    if (value > 127)
                    {
                        throw new ArgumentOutOfRangeException(nameof(value), value, Resources.ValidationError_SegmentNumberRange);
                    }

                    // Uniqueness is checked only once the segment belongs to a line; a detached
                    // segment accepts any number in range.
                    if (Line != null && Line.FindSegment(value) != null)
                    {
                        throw new ArgumentException(Resources.ValidationError_SegmentNumberUnique, nameof(value));
                    }

                    _number = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the comment.
        /// </summary>
        [XmlAttribute("Comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Gets or sets the medium type reference id.
        /// </summary>
        [XmlAttribute("MediumTypeRefId")]
        public string MediumTypeRefId
        {
            // Serialized form is "MT-" plus the numeric medium value, for example "MT-5" for
            // medium number 5.
            get => $"MT-{(byte)MediumType}";
            set
            {
                // Anything not starting with "MT-", including null, is rejected; a non-numeric or
                // over-255 suffix throws from byte.Parse.
                if (value == null || !value.StartsWith("MT-"))
                {
                    throw new ArgumentOutOfRangeException(nameof(value), value);
                }

                MediumType = (MediumTypeNumber)byte.Parse(value.Substring("MT-".Length));
            }
        }

        /// <summary>
        /// Gets or sets the domain address.
        /// </summary>
        [XmlAttribute("DomainAddress")]
        public ulong DomainAddress
        {
            get => _domainAddress;
            set
            {
                // The 1..255 range is enforced only for PL segments already attached to a line;
                // other media and detached segments accept any value.
                if (Line != null && MediumType == MediumTypeNumber.PL)
                {
                    if (value == 0 || value > 255)
                    {
                        throw new ArgumentOutOfRangeException(nameof(value), value, Resources.ValidationError_DomainAddressRange);
                    }
                }

                _domainAddress = value;
            }
        }

        /// <summary>
        /// Gets or sets the completion status.
        /// </summary>
        [XmlAttribute("CompletionStatus")]
        [DefaultValue(CompletionStatus.Undefined)]
        public CompletionStatus CompletionStatus { get; set; }

        /// <summary>
        /// Gets or sets the text.
        /// </summary>
        [XmlAttribute("Description")]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the medium type number.
        /// </summary>
        [XmlIgnore]
        public MediumTypeNumber MediumType { get; set; }

        /// <summary>
        /// Indicates if the segment uses an open medium (PL or RF).
        /// </summary>
        [XmlIgnore]
        public bool IsOpenMedium => MediumType == MediumTypeNumber.PL || MediumType == MediumTypeNumber.RF;

        /// <summary>
        /// Gets the line this segment belongs too.
        /// </summary>
        [XmlIgnore]
        public LineData Line { get; private set; }

        /// <summary>
        /// Indicates if <see cref="DomainAddress"/> should be serialized.
        /// </summary>
        /// <returns>True if <see cref="DomainAddress"/> should be serialized. Otherwize false.</returns>
        public bool ShouldSerializeDomainAddress() => IsOpenMedium && DomainAddress != 0;

        /// <summary>
        /// Sets the back reference only; the segment is not added to the line's list here.
        /// </summary>
        internal void SetParentData(LineData lineData)
        {
            if (lineData == null)
            {
                throw new ArgumentNullException(nameof(lineData));
            }

            // Needed before Number checks uniqueness against the line and DomainAddress checks its
            // range.
            this.Line = lineData;
        }

        /// <summary>
        /// Adds the device of this segment.
        /// </summary>
        /// <param name="dev">The device of this segment.</param>
        public void AddDevice(DeviceInstanceData dev)
        {
            if (dev == null)
            {
                throw new ArgumentNullException(nameof(dev));
            }

            // Parent is set before the device joins the list, so any device in the list already
            // points back to this segment.
            dev.SetParentSegmentData(this);
            this.DevicesForSerialization.Add(dev);
        }

        /// <summary>
        /// Finds a device by its address within its segment.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <returns>The device or null, if no device with that address has been found.</returns>
        public DeviceInstanceData FindDevice(byte address) => Devices.FirstOrDefault(d => d.DeviceAddress.HasValue && d.DeviceAddress.Value == address);

        /// <summary>
        /// Removes a device from being a device of this segment. Has no effect if <paramref name="dev"/> is not a device of this segment.
        /// </summary>
        /// <param name="dev">The device.</param>
        /// <returns>True, of the device has been really removed.</returns>
        public bool RemoveDevice(DeviceInstanceData dev)
        {
            // Parent is cleared only if the device was actually in this list, so a device owned
            // elsewhere keeps its parent.
            if (this.DevicesForSerialization.Remove(dev))
            {
                dev.UnsetParent();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Called after XML loading, when the serializer has filled fields but set no back
        /// references.
        /// </summary>
        internal void AfterDeserialize(DeserializationContext context, LineData line)
        {
            // Empty attributes are turned into null so a missing and an empty value compare alike
            // afterwards.
            if (this.Id == "")
            {
                this.Id = null;
            }

            if (this.Name == "")
            {
                this.Name = null;
            }

            if (this.Description == "")
            {
                this.Description = null;
            }

            if (this.Comment == "")
            {
                this.Comment = null;
            }

            // Must be set before the devices are relinked, since they are passed this line and its
            // area's topology.
            this.Line = line;

            foreach (var device in this.Devices)
            {
                device.AfterDeserialize(context, line.Area.Topology, line, this);
            }
        }
    }
}
