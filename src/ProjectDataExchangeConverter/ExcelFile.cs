using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using ProjectDataExchangeConverter.Properties;

namespace ProjectDataExchangeConverter
{
    /// <summary>
    /// Reads and writes the tables of a data set as the sheets of an Excel workbook: one sheet a
    /// table, named as the table, the column names in row 1 and the values as text below.
    /// </summary>
    public static class ExcelFile
    {
        /// <summary>
        /// Reads each sheet that processSheet accepts into a table of strings. The file may still be
        /// open in Excel. Rows without any value are left out.
        /// </summary>
        public static DataSet ReadAsDataSet(string path, Func<string, bool> processSheet)
        {
            var dataSet = new DataSet();
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var package = new ExcelPackage(stream))
            {
                foreach (ExcelWorksheet sheet in package.Workbook.Worksheets.Where(s => processSheet(s.Name)))
                {
                    var table = new DataTable(sheet.Name);
                    int columns = sheet.Dimension?.End.Column ?? 0;
                    int rows = sheet.Dimension?.End.Row ?? 0;
                    for (int column = 1; column <= columns; column++)
                    {
                        // Empty or repeated names are replaced by generated ones ("Column1").
                        string name = GetText(sheet, 1, column);
                        table.Columns.Add(name == "" || table.Columns.Contains(name) ? null : name, typeof(string));
                    }

                    for (int row = 2; row <= rows; row++)
                    {
                        object[] values = Enumerable.Range(1, columns).Select(column => (object)GetText(sheet, row, column)).ToArray();
                        if (values.Any(value => (string)value != ""))
                        {
                            table.Rows.Add(values);
                        }
                    }

                    dataSet.Tables.Add(table);
                }
            }

            return dataSet;
        }

        /// <summary>
        /// Copies the template to outputFile and writes each table that processSheet accepts into
        /// the sheet of its name, which is added when the template lacks it. With addComments, the
        /// cells of a column get the comment of the resource "Comment_&lt;Table&gt;_&lt;Column&gt;"
        /// ("Comment_Generic_Id" for Id), its "{0}" filled with the cell's value.
        /// </summary>
        public static void CreateFromDataSet(DataSet data, string outputFile, string templatePath, Func<string, bool> processSheet, bool addComments)
        {
            File.Copy(templatePath, outputFile, true);
            using (var package = new ExcelPackage(new FileInfo(outputFile)))
            {
                foreach (DataTable table in data.Tables.Cast<DataTable>().Where(t => processSheet(t.TableName)))
                {
                    ExcelWorksheet sheet = package.Workbook.Worksheets[table.TableName] ?? package.Workbook.Worksheets.Add(table.TableName);
                    for (int column = 0; column < table.Columns.Count; column++)
                    {
                        string columnName = table.Columns[column].ColumnName;
                        string comment = addComments
                            ? Resources.ResourceManager.GetString(columnName == "Id" ? "Comment_Generic_Id" : $"Comment_{table.TableName}_{columnName}")
                            : null;
                        sheet.Column(column + 1).Style.Numberformat.Format = "@";
                        sheet.Cells[1, column + 1].Value = columnName;
                        for (int row = 0; row < table.Rows.Count; row++)
                        {
                            string text = Convert.ToString(table.Rows[row][column], CultureInfo.InvariantCulture);
                            ExcelRange cell = sheet.Cells[row + 2, column + 1];
                            cell.Value = text == "" ? null : text;
                            if (comment != null && text != "")
                            {
                                cell.AddComment(string.Format(comment, text), Resources.Title);
                            }
                        }
                    }
                }

                package.Save();
            }
        }

        private static string GetText(ExcelWorksheet sheet, int row, int column) => Convert.ToString(sheet.Cells[row, column].Value, CultureInfo.InvariantCulture);
    }
}
