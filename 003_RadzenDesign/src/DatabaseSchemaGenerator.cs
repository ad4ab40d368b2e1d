/*
 * Plain data classes describe a database table or view through its columns, its relations to other
 * tables and its parameters. Most of these carry both a database-side name and a separate CLR
 * name. A Table gathers sequences of Column, Relation and Parameter objects. Every member is a
 * settable auto-property with no checks, so any reference property stays null until it is
 * assigned.
 */
using System;
using System.Collections.Generic;

namespace Radzen.Design
{
    public class Column
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public bool Key { get; set; }
        public string ClrName { get; set; }
        public string ClrType { get; set; }
        public string DefaultValueSql { get; set; }
        public string ComputedColumnSql { get; set; }
        public bool Identity { get; set; }
        public bool Computed { get; set; }
        public bool Timestamp { get; set; }
        /// <summary>
        /// Precision and Scale are nullable, so null means no value was set, which is different
        /// from zero.
        /// </summary>
        public int? Precision { get; set; }
        public int? Scale { get; set; }
        public bool Required { get; set; }
        /// <summary>
        /// Nullable is a three-state bool?, so null is kept apart from false, unlike Required,
        /// which is a plain bool that defaults to false.
        /// </summary>
        public bool? Nullable { get; set; }
        public bool Navigation { get; set; }
    }

    public class Relation
    {
        public string ClrName { get; set; }
        public string NavigationClrName { get; set; }

        public string ClrType { get; set; }

        /// <summary>
        /// Both key lists are plain string sequences, and this class does not check that they have
        /// matching lengths.
        /// </summary>
        public IEnumerable<string> ForeignKeys { get; set; }
        public IEnumerable<string> PrincipalKeys { get; set; }

        public string TableClrName { get; set; }
        public string PrincipalTableClrName { get; set; }
    }

    public class Parameter
    {
        public string Name { get; set; }

        public string ClrType { get; set; }

        public bool Nullable { get; set; }

        public bool Output { get; set; }

        public bool Input { get; set; }

        public string SqlDbTypeName { get; set; }

        public int Size { get; set; }
    }

    public class Table
    {
        public string Name { get; set; }
        public string Schema { get; set; }
        /// <summary>
        /// The three sequences are IEnumerable, so they may be lazy, and a consumer that enumerates
        /// them twice may run any underlying query twice.
        /// </summary>
        public IEnumerable<Column> Columns { get; set; }
        public IEnumerable<Relation> Relations { get; set; }
        public IEnumerable<Parameter> Parameters { get; set; }
        public string ClrName { get; set; }
        public string EntitySetName { get; set; }
        public bool IsView { get; set; }
        /// <summary>
        /// IsTemporal and the history and period members below are independent properties, and
        /// nothing here requires the names to be set when the flag is true.
        /// </summary>
        public bool IsTemporal { get; set; }
        public string HistoryTableName { get; set; }
        public string HistoryTableSchema { get; set; }
        public string PeriodStartPropertyName { get; set; }
        public string PeriodEndPropertyName { get; set; }
        public string GetById { get; set; }
    }
}
