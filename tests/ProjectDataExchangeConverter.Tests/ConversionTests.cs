/*
 * Exercises the conversion between exchange XML and tables. PdeXmlDocument loads a file,
 * TransformToDataSet turns it into named tables, and TransformFromDataSet builds a project from
 * tables again; saving and reloading closes the loop. Most tests edit Project.xml through
 * Helpers.ProjectWith or change single cells, then check one result. Round trips are judged by
 * comparing Helpers.Dump texts, so any lost row, column or changed value shows.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Knx.Ets.Common.Types.Enumerations;
using Lorvinor.Ets4Addins.ProjectDataExchange;
using Lorvinor.Ets4Addins.ProjectDataExchange.XmlData;
using Lorvinor.EtsApps.AppFramework.Model;
using Xunit;

namespace ProjectDataExchangeConverter.Tests
{
    public class ConversionTests
    {
        /// <summary>
        /// Goes from XML to tables, to a sectioned CSV file, back to tables, to a project, to XML
        /// and to tables again; the last tables must dump exactly as the first.
        /// </summary>
        [Fact]
        public void ExchangeXmlGoesThroughSectionedCsvAndBack()
        {
            var original = PdeXmlDocument.Load(Helpers.DataPath("Project.xml")).TransformToDataSet();
            string csv = Helpers.TempFile("Project.csv");
            Helpers.WriteSectionedCsv(original, csv);

            var project = PdeXmlDocument.TransformFromDataSet(Helpers.ReadCsv(csv));
            Assert.True(project.AnyImportableAttributes);
            string back = Helpers.TempFile("Projectconverted.xml");
            new PdeXmlDocument(project).Save(back);
            // Every parameter instance of the device must come back marked user-writable after the
            // CSV pass and the save.
            Assert.All(PdeXmlDocument.Load(back).Data.DefaultInstallation.GetDeviceById("P-0001-0_DI-1").ParameterInstances, p => Assert.True(p.IsUserWritable));

            var reloaded = PdeXmlDocument.Load(back).TransformToDataSet();
            Assert.Equal(Helpers.Dump(original), Helpers.Dump(reloaded));
            // Checked on the original tables, before any CSV pass, against the exact text of the
            // first group object row.
            Assert.Equal("CRW-U-", original.Tables["GroupObject"].Rows[0]["Flags"]);
            Assert.Equal("MD-1_M-1_MI-1", project.DefaultInstallation.GetDeviceById("P-0001-0_DI-1").ModuleInstances.Single().Id);
            var ipConfig = reloaded.Tables["IPConfig"].Rows.Cast<DataRow>().Single();
            // Skip(5) drops the first five columns of the only IPConfig row, leaving five
            // configuration values compared in column order.
            Assert.Equal(new object[] { "Manual", "192.0.2.10", "192.0.2.1", "255.255.255.0", "00:11:22:33:44:55" }, ipConfig.ItemArray.Skip(5));
        }
    

        [Fact]
        public void InputThatIsNotExchangeXmlIsRejected()
        {
            string path = Helpers.TempFile("Other.xml");
            File.WriteAllText(path, "<Other />");
            // A root element that is not the exchange format makes Load throw, with the resource
            // text filled with the path.
            var ex = Assert.Throws<FileFormatException>(() => PdeXmlDocument.Load(path));
            Assert.Equal(string.Format(Properties.Resources.UnexpectedFileFormat, path), ex.Message);
        }

        [Fact]
        public void DuplicateIdIsLoggedOnLoad()
        {
            // The closing quote limits the match to values ending in GA-2, and every occurrence
            // becomes GA-1, so that id occurs twice.
            var document = PdeXmlDocument.Load(Helpers.ProjectWith("P-0001-0_GA-2\"", "P-0001-0_GA-1\""));
            Assert.Contains(document.Data.InfoLogList, log => log.LogText == string.Format(Properties.Resources.InfoLog_IdNotUnique, "P-0001-0_GA-1"));
        }

        [Fact]
        public void BadAddressesInTheTablesGiveTheirMessages()
        {
            var data = PdeXmlDocument.Load(Helpers.DataPath("Project.xml")).TransformToDataSet();
            // An unparsable group object address throws a plain Exception whose message starts
            // with the table and column path; StartsWith allows text after it.
            data.Tables["GroupObject"].Rows[0]["GroupAddresses"] = "1/x/1";
            var ex = Assert.Throws<Exception>(() => PdeXmlDocument.TransformFromDataSet(data));
            Assert.StartsWith("GroupObjects.GroupAddresses " + string.Format(Properties.Resources.ConvertError_GroupAddress, "1/x/1"), ex.Message);

            // The group object cell is still bad, so a FormatException for this two-part device
            // address means device addresses are checked first.
            data.Tables["Device"].Rows[0]["Address"] = "1.1";
            var formatEx = Assert.Throws<FormatException>(() => PdeXmlDocument.TransformFromDataSet(data));
            Assert.Equal(string.Format(Properties.Resources.ConvertError_IndividualAddress, "1.1"), formatEx.Message);
        }

        [Fact]
        public void UnparsableGroupAddressRowIsSkipped()
        {
            var data = PdeXmlDocument.Load(Helpers.DataPath("Project.xml")).TransformToDataSet();
            // Unlike a group object's address, a bad address in the GroupAddress table drops only
            // that row, and no exception follows.
            data.Tables["GroupAddress"].Rows[1]["Address"] = "1/x/2";
            var project = PdeXmlDocument.TransformFromDataSet(data);
            Assert.DoesNotContain(project.DefaultInstallation.GroupAddresses, a => a.Id == "P-0001-0_GA-2");
        }

        [Fact]
        public void ProjectWithoutGroupAddressStyleGivesThreeLevelAddresses()
        {
            // With the style attribute removed, the first address reads as three levels with
            // zero-padded parts.
            var data = PdeXmlDocument.Load(Helpers.ProjectWith("GroupAddressStyle=\"ThreeLevel\" ", "")).TransformToDataSet();
            Assert.Equal("01/1/001", data.Tables["GroupAddress"].Rows[0]["Address"]);
        }

        [Fact]
        public void NamingFileRenamesEnumTextsBothWays()
        {
            // The file holds a CompletionStatus section, a '#' comment line and one rename of
            // Editing; deleting it in finally keeps other tests on the default names.
            string naming = Path.Combine(Path.GetDirectoryName(typeof(PdeXmlDocument).Assembly.Location), "Naming.txt");
            File.WriteAllText(naming, "[CompletionStatus]\n# comment\nEditing=In progress\n");
            try
            {
                var data = PdeXmlDocument.Load(Helpers.DataPath("Project.xml")).TransformToDataSet();
                // Export shows the renamed text, and the import below maps it back to
                // CompletionStatus.Editing.
                Assert.Equal("In progress", data.Tables["Device"].Rows[0]["CompletionStatus"]);
                var device = PdeXmlDocument.TransformFromDataSet(data).DefaultInstallation.GetDeviceById("P-0001-0_DI-1");
                Assert.Equal(CompletionStatus.Editing, device.CompletionStatus);
            }
            finally
            {
                File.Delete(naming);
            }
        }

        [Fact]
        public void EmptyDataSetGivesNoImportableProject()
        {
            Assert.False(PdeXmlDocument.TransformFromDataSet(new DataSet()).AnyImportableAttributes);
        }
    
        [Fact]
        public void LoadingLinksEachPartToItsParent()
        {
            // The com object instance gets the id DO-7, three template devices are added, and the
            // main and middle group lose their ranges, keeping only Address 0 and Address 2.
            var project = PdeXmlDocument.Load(Helpers.ProjectWith(
                "<ComObjectInstance ComObjectRefId=\"O-0_R-1\"", "<ComObjectInstance Id=\"DO-7\" ComObjectRefId=\"O-0_R-1\"",
                "<ProductDataList>", "<TemplateDevices><TemplateDevice Id=\"P-0001-0_DI-1\" /><TemplateDevice Name=\"A\" /><TemplateDevice Name=\"B\" /></TemplateDevices><ProductDataList>",
                "Address=\"1\" RangeStart=\"2048\" RangeEnd=\"4095\"", "Address=\"0\"",
                "Address=\"1\" RangeStart=\"2304\" RangeEnd=\"2559\"", "Address=\"2\"")).Data;
            var device = project.DefaultInstallation.GetDeviceById("P-0001-0_DI-1");
            Assert.Equal("7", device.ComObjectInstances.First().Id);
            // Only the template whose Id matches the device gets an address string; the two
            // templates without an Id get null.
            Assert.Equal(new[] { "1.1.1", null, null }, project.TemplateDevices.Select(t => t.AddressString));
            var middleGroup = project.DefaultInstallation.GroupRanges.Single().GroupRanges.Single();
            // Ranges are derived from the addresses: main group 0 starts at 0, middle group 2 adds
            // 2 × 256, giving 512 to 512 + 255 = 767.
            Assert.Equal(new[] { 512, 767 }, new int[] { middleGroup.RangeStart, middleGroup.RangeEnd });

            // A message logged on the module instance lands in the device's own log list, as its
            // one entry.
            device.ModuleInstances.Single().Log(LogSeverity.Warning, "module warning");
            Assert.Single(device.InfoLogList);
            Assert.Single(device.InfoLogList);
        }

        [Fact]
        public void ExportOptionsKeepExcludedParametersThroughXml()
        {
            var serializer = new XmlSerializer(typeof(ExportOptions));
            var text = new StringWriter();
            serializer.Serialize(text, new ExportOptions { ExcludeParameters = true });
            Assert.True(((ExportOptions)serializer.Deserialize(new StringReader(text.ToString()))).ExcludeParameters);
        }

        [Fact]
        public void SavingToABareFileNameWritesIntoTheCurrentFolder()
        {
            string folder = Path.GetDirectoryName(Helpers.TempFile("Project.xml"));
            string current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            try
            {
                PdeXmlDocument.Load(Helpers.DataPath("Project.xml")).Save("Projectconverted.xml");
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }
            Assert.True(File.Exists(Path.Combine(folder, "Projectconverted.xml")));
        }

        [Fact]
        public void ChannelsExportWithAddressesUnknownOrOutsideAllRanges()
        {
            // The Send reference points at GA-9, an id absent from the project; the channel's
            // Function then holds the full slash-joined path.
            var unknown = PdeXmlDocument.Load(Helpers.ProjectWith("<Send GroupAddressRefId=\"P-0001-0_GA-1\"", "<Send GroupAddressRefId=\"P-0001-0_GA-9\"")).TransformToDataSet();
            Assert.Equal("Lighting/Switching/Kitchen light status", unknown.Tables["Channel"].Rows[0]["Function"]);

            // Moving the address to 100, outside range 2048 to 4095, and removing the
            // GroupAddressRef element leaves Function as the plain name.
            var outside = PdeXmlDocument.Load(Helpers.ProjectWith("Address=\"2306\"", "Address=\"100\"",
                "<GroupAddressRef RefId=\"P-0001-0_GA-1\" xmlns=\"http://www.dds2ets.example/dds2ets/0/1\" />", "")).TransformToDataSet();
            Assert.Equal("Kitchen light", outside.Tables["Channel"].Rows[0]["Function"]);
        }

        [Fact]
        public void GroupAddressesOfTwoInstallationsShareTheirMainGroupNames()
        {
            // The second installation names main group 1 "Other"; the first installation's address
            // still reports "Lighting".
            var data = PdeXmlDocument.Load(Helpers.ProjectWith("</Installation>",
                "</Installation><Installation><GroupRanges><GroupRange Name=\"Other\" Address=\"1\" RangeStart=\"2048\" RangeEnd=\"4095\" /></GroupRanges></Installation>")).TransformToDataSet();
            Assert.Equal("Lighting", data.Tables["GroupAddress"].Rows[0]["MainGroupName"]);
        }

        [Fact]
        public void FunctionOfAnUnknownSpaceIdGoesToTheSpaceOfItsName()
        {
            var data = PdeXmlDocument.Load(Helpers.DataPath("Project.xml")).TransformToDataSet();
            // Constraints are off so SpaceId can name an id no building part has without the
            // relation rejecting it.
            data.EnforceConstraints = false;
            data.Tables["Function"].Rows[0]["SpaceId"] = "P-0001-0_BP-99";
            var kitchen = PdeXmlDocument.TransformFromDataSet(data).DefaultInstallation.AllDescendentBuildingParts.Single(p => p.Name == "Kitchen");
            Assert.Equal("Ceiling light", kitchen.BuildingFunctions.Single().Name);
        }

        [Fact]
        public void RangesDerivedFromUnsortedAddressesNestUnderTheirMainGroup()
        {
            var data = PdeXmlDocument.Load(Helpers.DataPath("Project.xml")).TransformToDataSet();
            // With the range table cleared, ranges must be derived from the address rows, added
            // out of order: main group 2 before another main group 1 row.
            data.Tables["GroupRange"].Clear();
            var addresses = data.Tables["GroupAddress"];
            addresses.Rows.Add("GA-3", "02/1/001", "Blinds up", null, null, null, null, null, null, null, "Blinds", "Moving");
            addresses.Rows.Add("GA-4", "01/2/001", "Kitchen dim", null, null, null, null, null, null, null, "Lighting", "Dimming");
            var ranges = PdeXmlDocument.TransformFromDataSet(data).DefaultInstallation.GroupRanges;
            // Lighting's middle groups come out as exactly Switching then Dimming, without the
            // Blinds row's Moving.
            Assert.Equal(new[] { "Switching", "Dimming" }, ranges.Single(r => r.Name == "Lighting").GroupRanges.Select(r => r.Name));
        }

        [Fact]
        public void FunctionTypeTranslatedOnlyInLetterCaseIsRead()
        {
            // The translation for the current UI culture differs from the FunctionType's Text only
            // in letter case.
            XNamespace ns = "http://knx.org/xml/project/20";
            var masterData = new XElement(ns + "MasterData",
                new XElement(ns + "Languages", new XElement(ns + "Language", new XAttribute("Identifier", CultureInfo.CurrentUICulture.Name),
                    new XElement(ns + "TranslationUnit", new XAttribute("RefId", "MD-1"),
                        new XElement(ns + "TranslationElement", new XAttribute("RefId", "FT-1"),
                            new XElement(ns + "Translation", new XAttribute("AttributeName", "Text"), new XAttribute("Text", "switchable light")))))),
                new XElement(ns + "FunctionTypes", new XElement(ns + "FunctionType", new XAttribute("Id", "FT-1"), new XAttribute("Text", "Switchable light"))));
            // ExternalToInternal must still map that text back to FT-1.
            Assert.Equal("FT-1", AdaptableEnumTextConverter.FromFunctionTypes(masterData, out _).ExternalToInternal("switchable light"));
        }
    }
}
