namespace CsvFileConnector
{
    /// <summary>
    /// Settings of a CSV file source as stored in a ".concsv" file.
    /// </summary>
    public class CsvFileConnectionInfo
    {
        public string FilePath { get; set; }
        public bool Recursive { get; set; }
        public string FilterExpression { get; set; } = "*.csv";
        public string ColumnDelimiter { get; set; } = ",";
        public string TextQualifier { get; set; } = "\"";
        public bool ArrangedFolders { get; set; }
        public int IdentifyDataType { get; set; } = 200;
    }
}
