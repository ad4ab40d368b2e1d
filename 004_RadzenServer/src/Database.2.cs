using Radzen.Design;

namespace Radzen.Server
{
    /// <summary>
    /// Describes one database connection the designer works with; Type selects the database kind.
    /// </summary>
    public class Database
    {
        public string Name { get; set; }
        public string ConnectionString { get; set; }
        public DatabaseType Type { get; set; }
        public bool Identity { get; set; }
    }
}
