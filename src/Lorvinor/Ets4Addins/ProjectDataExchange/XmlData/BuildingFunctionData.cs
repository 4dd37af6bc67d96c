/*
 * Represents one building function for XML exchange: its text fields, the type it implements, a
 * number, a list of group address references and a link back to the BuildingPartData that holds
 * it. The reference list is created only on first access. SetParentData, AddGroupAddressRef and
 * AfterDeserialize each pass this object down to the references, so every reference can reach its
 * function.
 */
using Knx.Ets.Common.Types.Enumerations;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
    public sealed class BuildingFunctionData
    {
        [XmlIgnore]
        public BuildingPartData ParentBuildingPart { get; private set; }

        /// <summary>
        /// Stays null until GroupAddressRefsForSerialization is first read. Code that only visits
        /// existing references tests this field directly, so it does not create an empty list.
        /// </summary>
        private List<GroupAddressRefData> _groupAddressRefs;

        [XmlAttribute("Id")]
        public string Id { get; set; }
        [XmlAttribute("Name")]
        public string Name { get; set; }
        [XmlAttribute]
        public string Comment { get; set; }
        [XmlAttribute("Description")]
        public string Description { get; set; }
        [XmlAttribute("CompletionStatus")]
        [DefaultValue(CompletionStatus.Undefined)]
        public CompletionStatus CompletionStatus { get; set; }
        [XmlAttribute("Implements")]
        public string FunctionType { get; set; }
        [XmlAttribute]
        public string Number { get; set; }


        internal void SetParentData(BuildingPartData buildingPartData)
        {
            if (buildingPartData == null) throw new ArgumentNullException(nameof(buildingPartData));
            ParentBuildingPart = buildingPartData;
            if (_groupAddressRefs != null)
            {
                foreach (GroupAddressRefData grf in GroupAddressRefs)
                {
                    grf.SetParentData(this);
                }
            }
        }

        [XmlElement("GroupAddressRef", Namespace = "http://www.dds2ets.example/dds2ets/0/1")]
        public List<GroupAddressRefData> GroupAddressRefsForSerialization
        {
            // Creates the list on first read. XmlSerializer adds deserialized references through
            // this getter, so they land in this list.
            get { return _groupAddressRefs ?? (_groupAddressRefs = new List<GroupAddressRefData>()); }
        }

        [XmlIgnore]
        public IReadOnlyCollection<GroupAddressRefData> GroupAddressRefs
        {
            get { return GroupAddressRefsForSerialization; }
        }

        internal void AddGroupAddressRef(GroupAddressRefData groupAddressRefData)
        {
            if (groupAddressRefData == null) throw new ArgumentNullException(nameof(groupAddressRefData));
            // A reference that Contains already finds in the list is ignored, and its parent stays
            // unchanged.
            if (!GroupAddressRefs.Contains(groupAddressRefData))
            {
                groupAddressRefData.SetParentData(this);
                GroupAddressRefsForSerialization.Add(groupAddressRefData);
            }
        }

        internal void AfterDeserialize(DeserializationContext context, BuildingPartData buildingPartData)
        {
            if (Id == "") Id = null;
            if (Name == "") Name = null;
            // Applies the same empty-to-null step as for the other text fields, here also for
            // Number. FunctionType is left as read.
            if (Number == "") Number = null;
            if (Description == "") Description = null;
            if (Comment == "") Comment = null;
            ParentBuildingPart = buildingPartData;
            if (_groupAddressRefs != null)
            {
                foreach (GroupAddressRefData grf in GroupAddressRefs)
                {
                    grf.AfterDeserialize(context, this);
                }
            }
        }
    }
}
