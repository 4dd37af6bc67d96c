using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace ProjectDataExchangeConverter.Tests
{
    internal static class Helpers
    {
        public static string DataPath(string name) => Path.Combine(Path.GetDirectoryName(typeof(Helpers).Assembly.Location), "Data", name);

        public static string TempFile(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "pdec-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        /// <summary>
        /// A copy of Project.xml with each pair of texts replaced, the first of a pair by the second.
        /// </summary>
        public static string ProjectWith(params string[] replacements)
        {
            string text = File.ReadAllText(DataPath("Project.xml"));
            for (int i = 0; i < replacements.Length; i += 2)
            {
                text = text.Replace(replacements[i], replacements[i + 1]);
            }
            string path = TempFile("Project.xml");
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Writes the sectioned CSV file as ConvertFromPdeVM.Convert does for OutputFormat.CsvFile.
        /// </summary>
        public static void WriteSectionedCsv(DataSet data, string path)
        {
            using (var sw = new StreamWriter(path, false, Encoding.UTF8))
            {
                var settings = new CsvFileSettings { WithHeaders = true };
                foreach (var table in data.Tables.Cast<DataTable>())
                {
                    sw.WriteLine("--- {0} ---", table.TableName);
                    CsvFile.WriteToStream(sw, table, settings);
                }
            }
        }

        /// <summary>
        /// Reads a CSV file as MainWindowVM.Open does for ".csv".
        /// </summary>
        public static DataSet ReadCsv(string path)
        {
            using (var stream = new StreamReader(path))
            {
                return CsvFile.Parse(stream, new CsvFileSettings { WithHeaders = true });
            }
        }

        /// <summary>
        /// All tables as CSV text, for comparing two data sets.
        /// </summary>
        public static string Dump(DataSet data) => string.Join("\n", data.Tables.Cast<DataTable>().Select(t => "--- " + t.TableName + " ---\n" + CsvFile.WriteToString(t, new CsvFileSettings { WithHeaders = true })));
    }
}
