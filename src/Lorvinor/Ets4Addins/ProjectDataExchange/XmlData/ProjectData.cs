/*
 * Acts as the root object of the XML exchange file and owns its project information, its
 * installation (at most one), template devices, an id map and a list of collected product data.
 * One shared XmlSerializer reads and writes the whole tree. Load calls AfterDeserialize, which
 * removes duplicate templates and products and then hands the shared DeserializationContext down
 * to templates, products, project information and installations, in that order. The child lists
 * are created on first access, and ShouldSerialize methods keep empty ones out of the file. Log
 * entries go both to the application logger and to an in-memory list that lasts until
 * ResetInfoLogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using Lorvinor.EtsApps.AppFramework.Model;

namespace Lorvinor.Ets4Addins.ProjectDataExchange.XmlData
{
    /// <summary>
    /// preset data container
    /// </summary>
    [XmlRoot("Project", Namespace = XmlNamespace)]
    public sealed class ProjectData
    {
        public const string XmlNamespace = "http://www.vendor.example/dds2ets/0/1";

        /// <summary>
        /// Built once and shared by every Load and Save overload, so the serializer for the whole
        /// type tree is not rebuilt per call.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(ProjectData));

        /// <summary>
        /// The list fields stay null until their property is first read; some members below test
        /// the field directly so that they do not create an empty list just by checking it.
        /// </summary>
        private List<InstallationData> _installations;

        private List<TemplateDeviceData> _templateDevices;

        private List<InfoLog> _infoLogs;

        private List<ProductData> _etsProducts;

        /// <summary>
        /// With IsNullable false, a null ProjectInformation is simply left out of the file rather
        /// than written as a nil element.
        /// </summary>
        [XmlElement("ProjectInformation", Namespace = XmlNamespace, IsNullable = false)]
        public ProjectInformationData ProjectInformation { get; set; }

        [XmlAttribute]
        public string ToolVersion { get; set; }

        [XmlAttribute]
        public string CreatedBy { get; set; }

        #region Public methods

        public void Save(string fileName)
        {
            // Path.GetDirectoryName returns an empty string for a bare file name, which names the
            // current folder and is not created.
            if (!string.IsNullOrEmpty(Path.GetDirectoryName(fileName)) && !Directory.Exists(Path.GetDirectoryName(fileName)))
            {
                // Only a non-empty directory part is created; CreateDirectory also creates any
                // missing parent folders.
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            }

            // delete existing file first, this helps against concurrency issues
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            // StreamWriter creates the file and is disposed after Save(TextWriter) returns, which
            // flushes and closes it even when serialization throws.
            using (TextWriter file = new StreamWriter(fileName))
            {
                Save(file);
            }
        }

        /// <summary>
        /// The stream is not disposed here; the caller keeps ownership and position.
        /// </summary>
        public void Save(Stream stream)
        {
            try
            {
                Serializer.Serialize(stream, this);
            }
            catch (Exception ex)
            {
                // The exception is logged and then rethrown with throw;, which keeps the original
                // stack trace for callers.
                ProjectDataExchangeApp.Logger.Error(ex);
                throw;
            }
        }

        public void Save(TextWriter writer)
        {
            try
            {
                Serializer.Serialize(writer, this);
            }
            catch (Exception ex)
            {
                ProjectDataExchangeApp.Logger.Error(ex);
                throw;
            }
        }

        public static ProjectData Load(string fileName)
        {
            // FileMode.Open throws when the file is missing; FileShare.Read lets other readers
            // open the file during the load but blocks writers.
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return Load(stream);
            }
        }

        public static ProjectData Load(Stream stream)
        {
            try
            {
                var data = (ProjectData) Serializer.Deserialize(stream);
                // Back references and duplicate removal run before the object is returned, so
                // callers of either Load overload always get a linked tree; failures there are
                // logged and rethrown as well.
                data.AfterDeserialize();
                return data;
            }
            catch (Exception ex)
            {
                ProjectDataExchangeApp.Logger.Error(ex);
                throw;
            }

        }

        #region ID unique check

        public bool IsDeviceInstanceDataIdUnique()
        {
            // With no installation or no topology there is nothing to compare, so the check
            // reports unique.
            if (DefaultInstallation?.TopologyData == null)
            {
                return true;
            }

            try
            {
                // will throw an Exception when key is not unique
                var dictionary =
                    DefaultInstallation.TopologyData.AllDevices.Where(a => a.Id != null).ToDictionary(a => a.Id);
                return true;
            }
            catch (Exception)
            {
                ProjectDataExchangeApp.Logger.ErrorFormat("Internal DeviceInstanceData.Id is not unique");
                return false;
            }
        }

        public bool IsGroupAddressDataIdUnique()
        {
            if (DefaultInstallation?.GroupAddresses == null)
            {
                return true;
            }

            try
            {
                // will throw an Exception when key is not unique
                var dictionary = DefaultInstallation.GroupAddresses.Where(a => a.Id != null)
                    .ToDictionary(a => a.Id);
                return true;
            }
            catch (Exception)
            {
                ProjectDataExchangeApp.Logger.ErrorFormat("Internal GroupAddressData.Id is not unique");
                return false;
            }
        }

        public bool IsBuildingPartDataIdUnique()
        {
            if (DefaultInstallation?.BuildingParts == null)
            {
                return true;
            }

            try
            {
                // will throw an Exception when key is not unique
                var dictionary = DefaultInstallation.AllDescendentBuildingParts
                    .Where(a => !string.IsNullOrEmpty(a.Id))
                    .ToDictionary(a => a.Id);
                return true;
            }
            catch (Exception)
            {
                ProjectDataExchangeApp.Logger.ErrorFormat("Internal BuildingPartData.Id is not unique");
                return false;
            }
        }

        public bool IsGroupRangeDataIdUnique()
        {
            if (DefaultInstallation?.GroupRanges == null)
            {
                return true;
            }

            try
            {
                // will throw an Exception when key is not unique
                var dictionary = DefaultInstallation.AllDescendentGroupRanges
                    .Where(a => !string.IsNullOrEmpty(a.Id))
                    .ToDictionary(a => a.Id);
                return true;
            }
            catch (Exception)
            {
                ProjectDataExchangeApp.Logger.ErrorFormat("Internal GroupRangeData.Id is not unique");
                return false;
            }
        }

        #endregion
        #endregion

        #region Installation

        /// <summary>
        /// Getter-only, lazily created list; the serializer adds each Installation element to it.
        /// </summary>
        [XmlElement("Installation", Namespace = XmlNamespace)]
        public List<InstallationData> InstallationsForSerialization => _installations ?? (_installations = new List<InstallationData>());

        [XmlIgnore]
        public IReadOnlyCollection<InstallationData> Installations => InstallationsForSerialization;

        internal void AddInstallation(InstallationData installationData)
        {
            if (installationData == null)
            {
                throw new ArgumentNullException(nameof(installationData));
            }

            // Adding the same instance again does nothing; the parent link is set only on the
            // first add.
            if (Installations.Contains(installationData))
            {
                return;
            }

            // A second, different installation throws NotSupportedException before any state
            // changes.
            if (Installations.Count >= 1)
            {
                throw new NotSupportedException("Only one installation supported");
            }

            installationData.SetParentData(this);
            InstallationsForSerialization.Add(installationData);
        }

        /// <summary>
        /// convenience method to access the
        /// first (and so far the only) installation
        /// </summary>
        [XmlIgnore]
        public InstallationData DefaultInstallation => _installations?.FirstOrDefault();

        #endregion

        #region Template

        [XmlArray("TemplateDevices", IsNullable = false)]
        [XmlArrayItem("TemplateDevice")]
        public List<TemplateDeviceData> TemplateDevicesForSerialization => _templateDevices ?? (_templateDevices = new List<TemplateDeviceData>());

        /// <summary>
        /// Leaves out the whole TemplateDevices wrapper element when the list was never created or
        /// is empty.
        /// </summary>
        public bool ShouldSerializeTemplateDevicesForSerialization()
        {
            return _templateDevices != null && _templateDevices.Any();
        }

        [XmlIgnore]
        public IReadOnlyCollection<TemplateDeviceData> TemplateDevices => TemplateDevicesForSerialization;

        internal void AddTemplateDeviceData(TemplateDeviceData templateDeviceData)
        {
            if (templateDeviceData == null)
            {
                throw new ArgumentNullException(nameof(templateDeviceData));
            }

            // Templates are matched by Id; the first one stored wins and the newcomer is neither
            // parented nor added. Two templates with null ids count as equal here, unlike
            // RemoveDuplicates, which keeps all null keys.
            if (TemplateDevices.FirstOrDefault(t => t.Id == templateDeviceData.Id) != null)
            {
                // already in list
                return;
            }

            templateDeviceData.SetParentData(this);
            TemplateDevicesForSerialization.Add(templateDeviceData);
        }

        public void RemoveEmptyTemplates()
        {
            if (_templateDevices == null)
            {
                return;
            }

            // iterate and remove all with not deviceinstances
            foreach (var templateDevice in TemplateDevices.Where(a => !a.DeviceInstanceRefs.Any()).ToList())
            {
                TemplateDevicesForSerialization.Remove(templateDevice);
            }
        }


        [XmlArray("IdMap", IsNullable = false)]
        [XmlArrayItem("Id")]
        public List<IdMappingData> IdMap { get; set; }

        /// <summary>
        /// IdMap may be null; the element is written only when the map holds at least one entry.
        /// </summary>
        public bool ShouldSerializeIdMap()
        {
            return IdMap != null && IdMap.Any();
        }

        [XmlArray("ProductDataList", IsNullable = false)]
        [XmlArrayItem("ProductData")]
        public List<ProductData> ProductDataListForSerialization
        {
            get { return _etsProducts ?? (_etsProducts = new List<ProductData>()); }
        }

        public bool ShouldSerializeProductDataListForSerialization()
        {
            return _etsProducts != null && _etsProducts.Any();
        }

        [XmlIgnore]
        public IReadOnlyCollection<ProductData> ProductDataList
        {
            get { return ProductDataListForSerialization; }
        }

        /// <summary>
        /// Products are matched on the pair of Hardware2ProgramRefId and ProductRefId. A match
        /// absorbs the newcomer's counter and returns false; only a new pair is stored and returns
        /// true.
        /// </summary>
        internal bool AddProduct(ProductData productData)
        {
            if (productData == null)
            {
                throw new ArgumentNullException(nameof(productData));
            }

            // look if we have it already in the list
            var existing = ProductDataList.FirstOrDefault(a =>
                a.Hardware2ProgramRefId == productData.Hardware2ProgramRefId && a.ProductRefId ==
                productData.ProductRefId);

            if (existing != null)
            {
                // add the counter to the existing
                existing.DeviceCounter += productData.DeviceCounter;
                return false;
            }

            // new to the list
            ProductDataListForSerialization.Add(productData);
            return true;
        }

        /// <summary>
        /// convenience: clears the collected product data list
        /// </summary>
        public void ClearProductDataList()
        {
            _etsProducts?.Clear();
        }

        internal ProductData FindProductData(string productId, string hardware2ProgramId)
        {
            // Returns null without creating the list when either id is empty or no product was
            // ever added.
            if (string.IsNullOrEmpty(productId) || string.IsNullOrEmpty(hardware2ProgramId) || _etsProducts == null)
            {
                return null;
            }

            return _etsProducts.FirstOrDefault(a =>
                a.Hardware2ProgramRefId == hardware2ProgramId && a.ProductRefId == productId);
        }

        #endregion

        #region Log

        /// <summary>
        /// internal log list for some response to UI
        /// </summary>
        internal List<InfoLog> InfoLogList
        {
            get { return _infoLogs ?? (_infoLogs = new List<InfoLog>()); }
        }

        internal void LogFormat(LogSeverity logSeverity, IEtsObject etsObject, string format,
            params object[] args)
        {
            // The message is formatted with the current culture before being logged and stored.
            Log(logSeverity, string.Format(format, args), etsObject);
        }

        /// <summary>
        /// Error and Warning map to the matching logger levels, and every other severity goes to
        /// Info; every call also appends an InfoLog entry, so the list grows until ResetInfoLogs
        /// clears it.
        /// </summary>
        internal void Log(LogSeverity logSeverity, string text, IEtsObject etsObject = null)
        {
            // Also log to main logfile
            if (logSeverity == LogSeverity.Error)
            {
                ProjectDataExchangeApp.Logger.Error(text);
            }
            else if (logSeverity == LogSeverity.Warning)
            {
                ProjectDataExchangeApp.Logger.Warn(text);
            }
            else
            {
                ProjectDataExchangeApp.Logger.InfoFormat(text);
            }

            var infoLog = new InfoLog(logSeverity, text)
            {
                EtsObject = ConstructEtsObjectRetrievalFunc(etsObject)
            };

            InfoLogList.Add(infoLog);
        }

        internal Func<IEtsObject> ConstructEtsObjectRetrievalFunc(IEtsObject etsObject)
        {
            return null;
        }

        internal void ResetInfoLogs()
        {
            // Clears only an existing list; it does not create one.
            _infoLogs?.Clear();
        }

        #endregion

        /// <summary>
        /// False if the project data denotes a project which only includes the topology data
        /// </summary>
        public bool AnyImportableAttributes
        {
            get
            {
                // History entries alone make the project importable; otherwise each installation
                // is checked for areas, unassigned devices, building parts, group addresses or
                // group ranges, and the first hit returns true.
                if (ProjectInformation?.HistoryEntries?.Any() == true)
                {
                    return true;
                }

                foreach (var installation in this.Installations)
                {
                    // Unlike the id checks, this reads TopologyData without a null test, so each
                    // installation must have a topology here.
                    var topology = installation.TopologyData;
                    if (topology.Areas.Any())
                    {
                        return true;
                    }

                    if (topology.UnassignedDevices.Any())
                    {
                        return true;
                    }

                    if (installation.BuildingParts.Any())
                    {
                        return true;
                    }

                    if (installation.GroupAddresses.Any())
                    {
                        return true;
                    }

                    if (installation.GroupRanges.Any())
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public bool MaybeDdsCadImportFile
        {
            get
            {
                try
                {
                    // The name test below runs only when there is no ProjectInformation and the
                    // default installation has a topology.
                    if (ProjectInformation == null)
                    {
                        if (DefaultInstallation != null)
                        {
                            if (DefaultInstallation.TopologyData != null)
                            {
                                foreach (var device in DefaultInstallation.TopologyData.AllDevices)
                                {
                                    if (device == null)
                                    {
                                        continue;
                                    }

                                    if (!string.IsNullOrEmpty(device.Name))
                                    {
                                        // A device name counts when splitting on ';' gives at
                                        // least three parts and the first two parse as short; for
                                        // example "12;34;Lamp" returns true, while "A;34;Lamp" and
                                        // "12;34" do not.
                                        var words = device.Name.Split(';');
                                        if (words.Length >= 3)
                                        {
                                            // if it can be converted, just go outta here
                                            if (short.TryParse(words[0], out _) && short.TryParse(words[1], out _))
                                            {
                                                return true;
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception is logged and the property falls through to false instead of
                    // throwing.
                    ProjectDataExchangeApp.Logger.ErrorFormat("Error in MaybeDdsCadImportFile: {0}", ex);
                }

                return false;
            }
        }

        #region private methods
        // after deserialization, set some back references and get rid of recursive property
        private void AfterDeserialize()
        {
            // One context is created and shared by every AfterDeserialize call in the tree.
            var context = new DeserializationContext(this);

            // Duplicate templates are removed before any template is linked, so each removed
            // template never gets a parent.
            RemoveDuplicates(TemplateDevicesForSerialization, t => t.Id);
            foreach (var templateDeviceData in TemplateDevices)
            {
                templateDeviceData.AfterDeserialize(context, this);
            }

            // Products are keyed by a value tuple, which is never null, so even products whose two
            // ids are both null are merged; for example two entries with the same ids and counters
            // 2 and 3 become one entry with 5.
            RemoveDuplicates(ProductDataListForSerialization, p => (productRef: p.ProductRefId, h2p: p.Hardware2ProgramRefId), (p, other) => p.DeviceCounter += other.DeviceCounter);
            foreach (var productData in ProductDataList)
            {
                productData.AfterDeserialize(context, this);
            }

            // Installations are processed last, after the templates and products have been
            // deduplicated and linked.
            ProjectInformation?.AfterDeserialize(context, this);

            foreach (var installationData in Installations)
            {
                installationData.AfterDeserialize(context, this);
            }
        }

        // Removes duplicates from collection, optionally merging item to duplicate found
        void RemoveDuplicates<T, TKey>(List<T> collection, Func<T, TKey> key, Action<T, T> merge = null)
        {
            // The first item for each key is kept and later ones are merged into it. Items with a
            // null key are all kept, since TryGetValue throws on null.
            var lookup = new Dictionary<TKey, T>();
            // Iterates over a copy, so removing items from the original list inside the loop is
            // allowed.
            foreach (var item in collection.ToList())
            {
                var id = key(item);
                if (id == null)
                {
                    continue;
                }

                if (lookup.TryGetValue(id, out var existing))
                {
                    // The merge runs before removal, so the kept item already holds the removed
                    // item's data.
                    merge?.Invoke(existing, item);

                    collection.Remove(item);
                }
                else
                {
                    lookup.Add(id, item);
                }
            }
        }

        #endregion
    }
}
