/*
 * A plain holder of settable strings with no logic; Rule and TransformationAction each reference
 * one.
 */
namespace Radzen.Server
{
    public class Each
    {
        public string Parameter {get;set;}

        public string Collection {get;set;}

        public string Dictionary {get;set;}

        public string Key {get;set;}

        public string Value {get;set;}
    }
}
