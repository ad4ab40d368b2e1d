/*
 * Wraps a parameter dictionary and caches a ScriptParameter array built from it. The array is
 * rebuilt lazily only after AddParameter or RemoveParameter marks it dirty.
 */
using System.Collections.Generic;
using System.Linq;

namespace Radzen.Server
{
    public class ScriptGlobals
    {
        public IDictionary<string, object> Parameters { get; set; }

        public void AddParameter(string name, object value)
        {
            Parameters[name] = value;

            dirty = true;
        }

        public void RemoveParameter(string name)
        {
            Parameters.Remove(name);

            dirty = true;
        }

        private ScriptParameter[] scriptParameters;

        /// <summary>
        /// Starts true so the first ToScriptParameters call builds the array. Edits made directly
        /// through Parameters, or by assigning a new dictionary, leave this flag unchanged.
        /// </summary>
        private bool dirty = true;

        public ScriptParameter[] ToScriptParameters()
        {
            if (dirty)
            {
                scriptParameters = Parameters.Select(it => ScriptParameter.From(it)).ToArray();
                dirty = false;
            }

            return scriptParameters;
        }
    }
}
