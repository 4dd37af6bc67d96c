using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace ProjectDataExchangeConverter
{
	/// <summary>
	/// A Separator of zero means the reader auto-detects it and the writer uses a tab.
	/// </summary>
	public class CsvFileSettings
	{
		public bool WithHeaders { get; set; }

		public char Separator { get; set; }

		public bool QuoteAll { get; set; }
	}

	/// <summary>
	/// a multifunctional csv/Tab-delimited file parser/ writer.
	/// some functions are custom written for 'Montageverwaltung'
	///  - Parse has no dependent sub classes
	///  - Seperators are ',' ';' or tab (first match)
	///  - a " char will ALWAYS escape a string even with whitespace inside
	///  - a "" chars will  be un escaped
	///  - a csv/tab-delimited file stream reader/parser/writer class
	///  - headers or no headers
	///  - auto creation of Headers if some are missing
	///  - automatic removal of trailing delimiters, handling missing/trailing columns
	///  - all fields will be treated as strings
	/// </summary>
	public static class CsvFile
	{
		/// <summary>
		/// Read a csv formatted string
		/// </summary>
		/// <param name="data">Input string</param>
		/// <param name="settings"></param>
		/// <param name="tableName"></param>
		/// <returns>DataTable or null if there is no data</returns>
		public static DataTable Parse(string data, CsvFileSettings settings, string tableName)
		{
			return Parse(new StringReader(data), settings, tableName);
		}

		/// <summary>
		/// Read a csv formatted stream
		/// </summary>
		/// <param name="stream">Input stream</param>
		/// <param name="settings"></param>
		/// <param name="tableName"></param>
		/// <returns>DataTable or null if there is no data</returns>
		public static DataTable Parse(TextReader stream, CsvFileSettings settings, string tableName)
		{
			// Returns null on empty input, so callers adding the result to a DataSet must allow
			// for null.
			var table = new DataTable(tableName);
			var csvReader = new CsvStream(stream, settings.Separator);

			// rear the first Row
			var row = csvReader.GetNextRow();

			// no data?
			if (row == null)
			{
				return null;
			}

			// Add Headers
			if (settings.WithHeaders)
			{
				foreach (var s in row)
				{
					// Empty or duplicate header names are replaced with generated names such as
					// "Column1".
					if (!(string.IsNullOrEmpty(s)) && !(table.Columns.Contains(s)))
						table.Columns.Add(s, typeof(string));
					else
						table.Columns.Add(GetNextColumnHeader(table), typeof(string));
				}

				row = csvReader.GetNextRow();
			}

			// loop
			while (row != null)
			{
				// Adding to many columns will create empty ones to fit the extra column(s)
				while (row.Length > table.Columns.Count)
				{
					table.Columns.Add(GetNextColumnHeader(table), typeof(string));
				}

				// add current row
				table.Rows.Add(row);

				// next row
				row = csvReader.GetNextRow();
			}

			// done
			return table;
		}

		/// <summary>
		/// Read a csv formatted stream
		/// </summary>
		/// <param name="stream">Input stream</param>
		/// <param name="settings"></param>
		/// <returns>DataSet</returns>
		public static DataSet Parse(TextReader stream, CsvFileSettings settings)
		{
			var dataSet = new DataSet();
			var csvReader = new CsvStream(stream, settings.Separator);

			// rear the first Row
			var row = csvReader.GetNextRow();

			while (row != null && IsSectionSeparator(row))
			{
				var table = new DataTable(GetTableName(row));
				row = csvReader.GetNextRow();

				// The line after a section marker is taken as header only when headers are
				// enabled; otherwise it is the first data line.
				if (row != null && !IsSectionSeparator(row) && table.Columns.Count == 0 && settings.WithHeaders)
				{
					foreach (var s in row)
					{
						if (!(string.IsNullOrEmpty(s)) && !(table.Columns.Contains(s)))
							table.Columns.Add(s, typeof(string));
						else
							table.Columns.Add(GetNextColumnHeader(table), typeof(string));
					}

					// Reads past the header.
					row = csvReader.GetNextRow();
				}

				while (row != null && !IsSectionSeparator(row))
				{
					// Adding to many columns will create empty ones to fit the extra column(s)
					while (row.Length > table.Columns.Count)
					{
						table.Columns.Add(GetNextColumnHeader(table), typeof(string));
					}

					// add current row
					table.Rows.Add(row);

					// next row
					row = csvReader.GetNextRow();
				}

				if (table.Rows.Count > 0)
				{
					dataSet.Tables.Add(table);
				}
			}

			// done
			return dataSet;
		}

		private static bool IsSectionSeparator(IEnumerable<string> row)
		{
			return row.Any(s => s.StartsWith("--- ") && s.EndsWith(" ---"));
		}

		public static string GetTableName(string[] row)
		{
			if (row.Length == 0)
			{
				return null;
			}

			// Drops every '-' and space, so "--- My Table ---" gives "MyTable".
			var s = row.First(s1 => s1.StartsWith("--- ") && s1.EndsWith(" ---"));
			var sb = new StringBuilder();
			foreach (var ch in s.Where(ch => ch != '-' && ch != ' '))
			{
				sb.Append(ch);
			}

			return sb.ToString();
		}

		#region Writer

		/// <summary>
		/// Creates and returns a CSV file string in the dll's Encoding
		/// </summary>
		/// <param name="table"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a CSV string</returns>
		public static string WriteToString(DataTable table, CsvFileSettings settings)
		{
			var sb = new StringWriter();
			WriteToStream(sb, table, settings);
			return sb.ToString();
		}

		/// <summary>
		/// Writes CSV file formated data to a stream
		/// </summary>
		/// <param name="stream">The stream</param>
		/// <param name="table"></param>
		/// <param name="settings"></param>
		public static void WriteToStream(TextWriter stream, DataTable table, CsvFileSettings settings)
		{
			// Writes tab-separated when no separator is set, which the reader then detects on its
			// own.
			var sep = settings.Separator != 0 ? settings.Separator : '\t';

			// write header
			if (settings.WithHeaders)
			{
				for (var i = 0; i < table.Columns.Count; i++)
				{
					WriteItem(stream, table.Columns[i].Caption, sep, settings.QuoteAll);

					if (i < table.Columns.Count - 1)
						stream.Write(sep);
					else
						stream.Write(Environment.NewLine);
				}
			}

			// each row
			foreach (DataRow row in table.Rows)
			{
				// each column
				for (var i = 0; i < table.Columns.Count; i++)
				{
					WriteItem(stream, row[i], sep, settings.QuoteAll);

					if (i < table.Columns.Count - 1)
						stream.Write(sep);
					else
						stream.Write(Environment.NewLine);
				}
			}
		}

		private static void WriteItem(TextWriter stream, object item, char separator, bool quoteall)
		{
			if (item == null)
			{
				return;
			}

			var s = item.ToString();
			// Values holding quotes, line breaks or the separator are quoted, with inner quotes
			// doubled: a"b becomes "a""b".
			if (quoteall || s.IndexOfAny("\"\n\r".ToCharArray()) > -1 || s.IndexOf(separator) > -1)
				stream.Write("\"" + s.Replace("\"", "\"\"") + "\"");
			else
				stream.Write(s);
		}

		#endregion Writer

		/// <summary>
		/// Returns the lowest "ColumnN" not yet used, starting at Column1.
		/// </summary>
		private static string GetNextColumnHeader(DataTable table)
		{
			var i = 1;
			string name;
			do
			{
				name = "Column" + i++;
			} while (table.Columns.Contains(name));

			return name;
		}

		private class CsvStream
		{
			private readonly TextReader _stream;
			private readonly char[] _buffer = new char[4096];

			private char _separator;
			private bool _eos;   // End of stream
			private bool _eol;   // End of line
			private int _pos;
			private int _length;

			public CsvStream(TextReader s, char separator)
			{
				_stream = s;
				_separator = separator;
			}

			/// <summary>
			/// Gets the next row - e.g. read until the next end of row sequence
			/// </summary>
			/// <returns></returns>
			public string[] GetNextRow()
			{
				var row = new List<string>();
				while (true)
				{
					// next item
					var s = GetNextItem();

					// end of data...
					if (s == null)
					{
						if (row.Count != 0)
							return row.ToArray();
						// A row ends when GetNextItem returns null after an end of line; null here
						// means the stream is exhausted.
						return null;
					}

					row.Add(s);
				}
			}

			/// <summary>
			/// Gets the next item - data between seperators
			/// </summary>
			/// <returns></returns>
			private string GetNextItem()
			{
				// last Item marked the end of row?
				if (_eol)
				{
					_eol = false;
					return null;
				}

				var inQuote = false;   // Quote eating mechanism is on/off
				var partialquote = true; // This is the first char
				var endquote = false;  // Last char was a ending "
				var sb = new StringBuilder();

				for (; ; )
				{
					// read the next char
					var c = GetNextChar(true);

					// end of data...
					if (_eos)
					{
						// At end of stream a pending item is returned, and an empty one is
						// reported as no item.
						if (sb.Length > 0)
							return sb.ToString();
						return null;
					}

					if (_separator != 0)
					{
						// known separator outside of a quote ends the item
						if ((endquote || !inQuote) && c == _separator)
						{
							return sb.ToString();
						}
					}
					else
					{
						// Separator auto detection
						// TAB
						if ((endquote || !inQuote) && c == '\t')
						{
							_separator = '\t';
							return sb.ToString();
						}

						// ;
						if ((endquote || !inQuote) && c == ';')
						{
							_separator = ';';
							return sb.ToString();
						}

						// , -- only valid when we have an endquote
						if (endquote && c == ',')
						{
							_separator = ',';
							return sb.ToString();
						}
					}

					// Until i have trust issues in this dll i'll leave this
					if (c == 26)
					{
						continue;
					}

					// check for end of line in a un quoted state
					if ((partialquote || endquote || !(inQuote)) && (c == '\n' || c == '\r'))
					{
						// mark end of row
						_eol = true;

						// make sure that \r\n wont produce an empty line aswell
						if (c == '\r' && GetNextChar(false) == '\n')
							GetNextChar(true);

						// done, return the item
						return sb.ToString();
					}

					// all rules in this section only apply when were not in a quote
					if (partialquote && c == '"')
					{
						// the next char is part of a quote and must
						// not be treated as a seperator
						inQuote = true;
						partialquote = false;
					}
					else if (partialquote)
					{
						// check for end of partial quote mode
						partialquote = false;
						sb.Append(c);
					}
					else if (c == '"' & inQuote)
					{
						// we are in a quoted string we must
						// check for sequenced quotes ""
						// or an end of string
						if (GetNextChar(false) == '"')
						{
							sb.Append(GetNextChar(true));
						}
						else
						{
							// Mark the end of this quote
							endquote = true;
						}
					}
					else
					{
						// append char to return value
						sb.Append(c);
					}
				}
			}

			/// <summary>
			/// read the next char from file
			/// </summary>
			/// <param name="eat">if false, returns the next char w/o eating it</param>
			/// <returns></returns>
			private char GetNextChar(bool eat)
			{
				// check for end of buffer
				if (_pos >= _length)
				{
					// Read the next parts of the input
					_length = _stream.ReadBlock(_buffer, 0, _buffer.Length);

					// Is there more data ?
					if (_length == 0)
					{
						_eos = true;
						return '\0';
					}

					// Reset the position pointer
					_pos = 0;
				}

				// return the next char
				if (eat)
					return _buffer[_pos++];

				// Peeking does not advance the position, so the next eating read returns the same
				// character.
				return _buffer[_pos];
			}
		}
	}
}
