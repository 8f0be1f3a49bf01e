namespace sqlservermigralo
{
    /// <summary>
    /// One database for DatabaseAttach: its name and the path of its .mdf data file. The caller
    /// fills both.
    /// </summary>
    public class DatabaseInfo
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
