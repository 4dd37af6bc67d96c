using System;
using System.Data;
using System.IO;
using System.Linq;
using Knx.Ets.Common.Types.Enumerations;
using Lorvinor.Ets4Addins.ProjectDataExchange.XmlData;
using Xunit;

namespace ProjectDataExchangeConverter.Tests
{
    public class ConversionTests
    {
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

            var reloaded = PdeXmlDocument.Load(back).TransformToDataSet();
            Assert.Equal(Helpers.Dump(original), Helpers.Dump(reloaded));
            Assert.Equal("CRW-U-", original.Tables["GroupObject"].Rows[0]["Flags"]);
            Assert.Equal("MD-1_M-1_MI-1", project.DefaultInstallation.GetDeviceById("P-0001-0_DI-1").ModuleInstances.Single().Id);
            var ipConfig = reloaded.Tables["IPConfig"].Rows.Cast<DataRow>().Single();
            Assert.Equal(new object[] { "Manual", "192.0.2.10", "192.0.2.1", "255.255.255.0", "00:11:22:33:44:55" }, ipConfig.ItemArray.Skip(5));
        }
    

        [Fact]
        public void InputThatIsNotExchangeXmlIsRejected()
        {
            string path = Helpers.TempFile("Other.xml");
            File.WriteAllText(path, "<Other />");
            var ex = Assert.Throws<FileFormatException>(() => PdeXmlDocument.Load(path));
            Assert.Equal(string.Format(Properties.Resources.UnexpectedFileFormat, path), ex.Message);
        }

        [Fact]
        public void DuplicateIdIsLoggedOnLoad()
        {
            string path = Helpers.TempFile("Duplicate.xml");
            File.WriteAllText(path, File.ReadAllText(Helpers.DataPath("Project.xml")).Replace("P-0001-0_GA-2\"", "P-0001-0_GA-1\""));
            var document = PdeXmlDocument.Load(path);
            Assert.Contains(document.Data.InfoLogList, log => log.LogText == string.Format(Properties.Resources.InfoLog_IdNotUnique, "P-0001-0_GA-1"));
        }

        [Fact]
        public void BadAddressesInTheTablesGiveTheirMessages()
        {
            var data = PdeXmlDocument.Load(Helpers.DataPath("Project.xml")).TransformToDataSet();
            data.Tables["GroupObject"].Rows[0]["GroupAddresses"] = "1/x/1";
            var ex = Assert.Throws<Exception>(() => PdeXmlDocument.TransformFromDataSet(data));
            Assert.StartsWith("GroupObjects.GroupAddresses " + string.Format(Properties.Resources.ConvertError_GroupAddress, "1/x/1"), ex.Message);

            data.Tables["Device"].Rows[0]["Address"] = "1.1";
            var formatEx = Assert.Throws<FormatException>(() => PdeXmlDocument.TransformFromDataSet(data));
            Assert.Equal(string.Format(Properties.Resources.ConvertError_IndividualAddress, "1.1"), formatEx.Message);
        }

        [Fact]
        public void UnparsableGroupAddressRowIsSkipped()
        {
            var data = PdeXmlDocument.Load(Helpers.DataPath("Project.xml")).TransformToDataSet();
            data.Tables["GroupAddress"].Rows[1]["Address"] = "1/x/2";
            var project = PdeXmlDocument.TransformFromDataSet(data);
            Assert.DoesNotContain(project.DefaultInstallation.GroupAddresses, a => a.Id == "P-0001-0_GA-2");
        }

        [Fact]
        public void ProjectWithoutGroupAddressStyleGivesThreeLevelAddresses()
        {
            string path = Helpers.TempFile("NoStyle.xml");
            File.WriteAllText(path, File.ReadAllText(Helpers.DataPath("Project.xml")).Replace("GroupAddressStyle=\"ThreeLevel\" ", ""));
            var data = PdeXmlDocument.Load(path).TransformToDataSet();
            Assert.Equal("01/1/001", data.Tables["GroupAddress"].Rows[0]["Address"]);
        }

        [Fact]
        public void NamingFileRenamesEnumTextsBothWays()
        {
            string naming = Path.Combine(Path.GetDirectoryName(typeof(PdeXmlDocument).Assembly.Location), "Naming.txt");
            File.WriteAllText(naming, "[CompletionStatus]\n# comment\nEditing=In progress\n");
            try
            {
                var data = PdeXmlDocument.Load(Helpers.DataPath("Project.xml")).TransformToDataSet();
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
    }
}
