/*
 * Holds database tables, selected names, a name and a cascade-delete flag.
 */
namespace Radzen.Server
{
    public class InferDatabaseResult
    {
        public IEnumerable<Radzen.Design.Table> Tables { get; set; }
        public IEnumerable<string> Selection { get; set; }
        public string Name { get; set; }
        public bool CascadeDelete { get; set; }
    }
}
