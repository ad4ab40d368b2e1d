/*
 * Base for attributes that describe themselves as JSON. WriteTo writes an object holding "name"
 * and, only when Properties has entries, a "properties" array of name/value objects. Subclasses
 * supply Name and Properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Radzen.Design
{
    public abstract class JsonAttribute : Attribute
    {
        protected abstract string Name { get; }
        protected abstract IDictionary<string, string> Properties { get; }

        public void WriteTo(Utf8JsonWriter writer)
        {
            // No property name is written before the object, so the writer must be at a position
            // where a bare value is allowed, such as inside an array.
            writer.WriteStartObject();
            writer.WriteString("name", Name);
            // Properties is read twice here, so a getter that builds a new dictionary builds it
            // twice per call.
            if (Properties.Any())
            {
                writer.WriteStartArray("properties");
                foreach (var kv in Properties)
                {
                    writer.WriteStartObject();
                    writer.WriteString("name", kv.Key);
                    writer.WriteString("value", kv.Value);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }
    }
}
