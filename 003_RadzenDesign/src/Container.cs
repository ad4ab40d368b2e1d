using System;
using System.Collections.Generic;

namespace Radzen.Design
{
    /// <summary>
    /// A named collection of configurable items. Adding a name that is already present configures
    /// the existing item again, so later registrations build on earlier ones.
    /// </summary>
    public abstract class Container<T, U> where T : new() where U : Container<T, U>
    {
        private readonly List<KeyValuePair<string, T>> entries = new List<KeyValuePair<string, T>>();

        protected IEnumerable<KeyValuePair<string, T>> items => entries;

        protected U Add(string name, Action<T> configure)
        {
            if (!TryGet(name, out var value))
            {
                value = new T();
                entries.Add(new KeyValuePair<string, T>(name, value));
            }

            configure(value);

            return this as U;
        }

        public bool TryGet(string name, out T value)
        {
            foreach (var entry in entries)
            {
                if (entry.Key == name)
                {
                    value = entry.Value;
                    return true;
                }
            }

            value = default;

            return false;
        }
    }
}
