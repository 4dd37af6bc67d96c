namespace ProjectDataExchangeConverter
{
    /// <summary>
    /// The kinds of file an exchange document is converted into.
    /// </summary>
    public enum OutputFormat
    {
        CsvFile,
        CsvArchive,
        Excel,
        ExcelWithMacros,
    }
}
