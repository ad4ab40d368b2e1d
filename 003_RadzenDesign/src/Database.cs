/*
 * Holds the settings for one database: its name, connection string and type, plus several boolean
 * flags that are read elsewhere.
 */
namespace Radzen.Design
{
    public class Database
    {
        public string Name { get; set; }

        public string ConnectionString { get; set; }

        public DatabaseType Type { get; set; }

        public bool Identity { get; set; }
        public bool UseDatabaseNames { get; set; }
        public bool PrefixNavigation { get; set; }
        public bool UseEFNaming { get; set; }
        public bool NoPluralize { get; set; }
    }
}
