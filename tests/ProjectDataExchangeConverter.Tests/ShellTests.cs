/*
 * Checks the converter's file shells end to end: Excel workbooks built from the templates, a zip
 * of CSV files, the sectioned CSV parser and the update check. Each conversion test writes
 * Project.xml's tables out, reads them back, converts back through XML and compares Dump texts
 * with the original, so any lost sheet, row or column shows. The update test points a registry
 * value at a generated feed file and removes it afterwards.
 */
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Ionic.Zip;
using Microsoft.Win32;
using OfficeOpenXml;
using Xunit;

namespace ProjectDataExchangeConverter.Tests
{
    public class ShellTests
    {
        /// <summary>
        /// ConvertToExcel takes the first file in this folder that has the wanted extension.
        /// </summary>
        private static readonly string TemplateDir = Path.Combine(Path.GetDirectoryName(typeof(PdeXmlDocument).Assembly.Location), "ConversionTemplates");

        /// <summary>
        /// Converts Project.xml as ConvertFromPdeVM.Convert does for the Excel formats.
        /// </summary>
        private static (DataSet original, string workbook) ConvertToExcel(string extension, bool addComments)
        {
            var original = PdeXmlDocument.Load(Helpers.DataPath("Project.xml")).TransformToDataSet();
            string workbook = Helpers.TempFile("Project" + extension);
            string template = Directory.GetFiles(TemplateDir, "*" + extension).Select(Path.GetFileName).First();
            // ProcessSheet decides both which tables are written here and which sheets are read
            // back later.
            ExcelFile.CreateFromDataSet(original, workbook, Path.Combine(TemplateDir, template), ConvertFromPdeVM.ProcessSheet, addComments);
            return (original, workbook);
        }

        /// <summary>
        /// Converts the data read back as ConvertFromPdeVM.ConvertBack does, and loads the result.
        /// </summary>
        private static DataSet ConvertBack(DataSet data)
        {
            string back = Helpers.TempFile("Projectconverted.xml");
            // Saving and loading again makes the comparison cover XML writing and reading, not
            // only the transforms.
            new PdeXmlDocument(PdeXmlDocument.TransformFromDataSet(data)).Save(back);
            return PdeXmlDocument.Load(back).TransformToDataSet();
        }

        [Fact]
        public void ExcelWorkbookFromTheTemplateConvertsBack()
        {
            var (original, workbook) = ConvertToExcel(".xlsx", true);
            using (var package = new ExcelPackage(new FileInfo(workbook)))
            {
                var sheet = package.Workbook.Worksheets["GroupAddress"];
                // Row 2 is the first data row and column 3 holds Name; a comment is its column's
                // resource text with the cell value in {0}, and the Id column takes the generic Id
                // comment.
                Assert.Equal("Name: Kitchen light", sheet.Cells[2, 3].Comment.Text);
                Assert.Equal("Id: P-0001-0_GA-1", sheet.Cells[2, 1].Comment.Text);
                // The template's _Info sheet stays in the workbook, yet ProcessSheet keeps it out
                // of the tables read back.
                Assert.NotNull(package.Workbook.Worksheets["_Info"]);
            }

            var read = ExcelFile.ReadAsDataSet(workbook, ConvertFromPdeVM.ProcessSheet);
            Assert.DoesNotContain(read.Tables.Cast<DataTable>(), t => t.TableName == "_Info");
            Assert.Equal(Helpers.Dump(original), Helpers.Dump(ConvertBack(read)));
        }

        [Fact]
        public void MacroWorkbookKeepsItsMacros()
        {
            var (original, workbook) = ConvertToExcel(".xlsm", false);
            using (var package = new ExcelPackage(new FileInfo(workbook)))
            {
                // CreateFromDataSet copies the template and edits the copy, so its VBA module
                // remains; without addComments, cells get no comment.
                Assert.Contains(package.Workbook.VbaProject.Modules, module => module.Code.Contains("Sub AutoFitAllColumns"));
                Assert.Null(package.Workbook.Worksheets["Device"].Cells[2, 1].Comment);
            }

            Assert.Equal(Helpers.Dump(original), Helpers.Dump(ConvertBack(ExcelFile.ReadAsDataSet(workbook, ConvertFromPdeVM.ProcessSheet))));
        }

        [Fact]
        public void ZipOfCsvFilesConvertsBack()
        {
            var original = PdeXmlDocument.Load(Helpers.DataPath("Project.xml")).TransformToDataSet();
            string archive = Helpers.TempFile("Project.zip");
            // As ConvertFromPdeVM.Convert writes OutputFormat.CsvArchive.
            using (var zip = new ZipFile(archive, Encoding.UTF8))
            {
                foreach (var table in original.Tables.Cast<DataTable>())
                {
                    // One entry per table, named after the table, each holding CSV text with
                    // headers.
                    zip.AddEntry(table.TableName + ".csv", CsvFile.WriteToString(table, new CsvFileSettings { WithHeaders = true }), Encoding.UTF8);
                }
                zip.Save();
            }

            // As MainWindowVM.Open reads a ".zip".
            var read = new DataSet();
            using (var zip = ZipFile.Read(archive))
            {
                foreach (var entry in zip.Entries.Where(a => a.FileName.EndsWith(".csv")))
                {
                    using (var stream = new StreamReader(entry.OpenReader()))
                    {
                        // The entry name minus ".csv" becomes the table name, so the tables read
                        // back keep their original names.
                        read.Tables.Add(CsvFile.Parse(stream, new CsvFileSettings { WithHeaders = true }, entry.FileName.Substring(0, entry.FileName.Length - ".csv".Length)));
                    }
                }
            }

            Assert.Equal(Helpers.Dump(original), Helpers.Dump(ConvertBack(read)));
        }
    

        [Fact]
        public void SectionedCsvKeepsEveryRowAndSection()
        {
            // Without headers, both lines are data rows and none is taken as column names.
            var withoutHeaders = CsvFile.Parse(new StringReader("--- A ---\n1\t2\n3\t4\n"), new CsvFileSettings());
            Assert.Equal(2, withoutHeaders.Tables["A"].Rows.Count);

            // A section marker right after another leaves A empty and gives B its own header line
            // x, y and one row.
            var adjacent = CsvFile.Parse(new StringReader("--- A ---\n--- B ---\nx\ty\n1\t2\n"), new CsvFileSettings { WithHeaders = true });
            Assert.Equal("1", adjacent.Tables["B"].Rows.Cast<DataRow>().Single()["x"]);
        }

        private static UpdateInfo LookForUpdatesIn(params string[] versions)
        {
            string feed = Helpers.TempFile("updateinfo.xml");
            // One Atom entry per version: the enclosure link gives the download location and size,
            // and the related link gives the release notes.
            File.WriteAllText(feed, "<feed xmlns='http://www.w3.org/2005/Atom' xmlns:as='http://appsyndication.org/2006/appsyn'><title>Updates</title><id>urn:updates</id><updated>2026-12-01T00:00:00Z</updated>"
                + string.Concat(versions.Select(v => $"<entry><title>{v}</title><id>urn:{v}</id><updated>2026-12-01T00:00:00Z</updated><content>Version {v}</content>"
                    + $"<link rel='enclosure' href='http://localhost/setup-{v}.exe' length='1234' /><link rel='related' href='http://localhost/notes-{v}.html' /><as:version>{v}</as:version></entry>"))
                + "</feed>");
            // The value is deleted in finally so later runs see no test feed; the key created here
            // stays.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\LorviNor\ProjectDataExchangeConverter\4.0"))
            {
                key.SetValue("UpdateInfoUri", new System.Uri(feed).AbsoluteUri);
                try
                {
                    return CheckForUpdates.LookForUpdates();
                }
                finally
                {
                    key.DeleteValue("UpdateInfoUri");
                }
            }
        }

        [Fact]
        public void UpdateCheckAnswersTheNewestNewerVersion()
        {
            // The versions come unsorted; the answer is the highest, 4.2.0, with its own links and
            // the length 1234 as its size.
            UpdateInfo update = LookForUpdatesIn("3.9.0", "4.2.0", "4.1.0");
            Assert.Equal(new System.Version(4, 2, 0), update.Version);
            Assert.Equal("http://localhost/setup-4.2.0.exe", update.Url);
            Assert.Equal("http://localhost/notes-4.2.0.html", update.ReleaseNotesUrl);
            Assert.Equal(1234, update.Size);

            // Neither 3.9.0 nor 4.0.0 counts as newer, so no update is reported.
            Assert.Null(LookForUpdatesIn("3.9.0", "4.0.0"));
        }
    }
}
