/*
 * Helpers for generating code from database metadata: case conversions for identifiers, and
 * mapping SQL Server type names to SqlDbType and then to CLR types. ToClrType chains ToSqlDbType,
 * the SqlTypesToClrTypes lookup and ToNullableType.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Radzen.Server;
public static class Extensions
{
    /// <summary>
    /// Gives SQL Server type names with no SqlDbType member of the same name the member to parse
    /// instead. The keys are lower case because ToSqlDbType lowers its input before the lookup.
    /// </summary>
    private static readonly ReadOnlyDictionary<string, string> AdditionalSqlTypes = new(new Dictionary<string, string>
    {
        { "numeric", "decimal" },
        { "rowversion", "timestamp" },
        { "table type", "structured" },
        { "sql_variant", "variant" },
        { "geography", "variant" },
        { "geometry", "variant" },
        { "hierarchyid", "variant" },
        { "sysname", "nvarchar" },
    });

    /// <summary>
    /// ToClrType falls back to object for any SqlDbType not listed here.
    /// </summary>
    private static readonly ReadOnlyDictionary<SqlDbType, Type> SqlTypesToClrTypes = new(new Dictionary<SqlDbType, Type>
    {
        { SqlDbType.BigInt, typeof(long) },
        { SqlDbType.Binary, typeof(byte[]) },
        { SqlDbType.VarBinary, typeof(byte[]) },
        { SqlDbType.Image, typeof(byte[]) },
        { SqlDbType.Timestamp, typeof(byte[]) },
        { SqlDbType.Bit, typeof(bool) },
        { SqlDbType.Char, typeof(string) },
        { SqlDbType.VarChar, typeof(string) },
        { SqlDbType.NChar, typeof(string) },
        { SqlDbType.NVarChar, typeof(string) },
        { SqlDbType.Text, typeof(string) },
        { SqlDbType.NText, typeof(string) },
        { SqlDbType.Xml, typeof(string) },
        { SqlDbType.Date, typeof(DateTime) },
        { SqlDbType.DateTime, typeof(DateTime) },
        { SqlDbType.DateTime2, typeof(DateTime) },
        { SqlDbType.SmallDateTime, typeof(DateTime) },
        { SqlDbType.DateTimeOffset, typeof(DateTimeOffset) },
        { SqlDbType.Time, typeof(TimeSpan) },
        { SqlDbType.Decimal, typeof(decimal) },
        { SqlDbType.Money, typeof(decimal) },
        { SqlDbType.SmallMoney, typeof(decimal) },
        { SqlDbType.Float, typeof(double) },
        { SqlDbType.Int, typeof(int) },
        { SqlDbType.SmallInt, typeof(short) },
        { SqlDbType.TinyInt, typeof(byte) },
        { SqlDbType.Real, typeof(float) },
        { SqlDbType.UniqueIdentifier, typeof(Guid) },
        { SqlDbType.Structured, typeof(DataTable) },
        { SqlDbType.Variant, typeof(object) },
        { SqlDbType.Udt, typeof(object) },
    });

    public static bool IsDateTime(this Type source)
    {
        // Any generic type is judged by its first type argument, so DateTime? and DateTimeOffset?
        // count as dates.
        Type type = source.IsGenericType ? source.GetGenericArguments()[0] : source;
        return type == typeof(DateTime) || type == typeof(DateTimeOffset);
    }

    public static string GetDbColumnName(this IProperty property, IEnumerable<IEntityType> types)
    {
        // Finds the declaring entity type among types by equality, then reads the column name of
        // its property with the same name. If no type matches, FirstOrDefault yields null and the
        // next call throws.
        return types.Where(t => t == property.DeclaringEntityType).FirstOrDefault().GetProperty(property.Name).GetColumnName();
    }

    public static string ToTitleCase(this string str) => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(str);
    public static string ToCamelCase(this string str)
    {
        // Underscores go first, and an id left empty returns the text "null". The regex lowers all
        // but the first letter of each run of capitals, and a capital followed by lower case stays
        // upper. So "HTMLParser" becomes "HtmlParser" and then "htmlParser", while "CUSTOMER_ID"
        // becomes "customerid".
        var id = str.Replace("_", "");
        if (id.Length == 0) return "null";
        id = Regex.Replace(id, "([A-Z])([A-Z]+)($|[A-Z])", m => m.Groups[1].Value + m.Groups[2].Value.ToLower() + m.Groups[3].Value);
        return char.ToLower(id[0]) + id.Substring(1);
    }

    public static string UpperFirst(this string str)
    {
        // An empty string makes First throw.
        return str.First().ToString().ToUpper() + str[1..];
    }

    public static SqlDbType ToSqlDbType(this string dbType)
    {
        // Drops any size suffix and lowers the name, then parses ignoring case: "numeric(18,2)"
        // becomes "numeric", then "decimal", then SqlDbType.Decimal. A name that matches no member
        // makes Enum.Parse throw.
        dbType = dbType.Split('(').FirstOrDefault().ToLower();
        return (SqlDbType)Enum.Parse(typeof(SqlDbType), AdditionalSqlTypes.ContainsKey(dbType) ? AdditionalSqlTypes[dbType] : dbType, true);
    }

    public static Type ToClrType(this string dbType, bool isNullable)
    {
        SqlDbType sqlDbType = ToSqlDbType(dbType);
        Type clrType = SqlTypesToClrTypes.ContainsKey(sqlDbType) ? SqlTypesToClrTypes[sqlDbType] : typeof(object);

        if (!isNullable)
        {
            return clrType;
        }

        return ToNullableType(clrType);
    }

    public static Type ToNullableType(this Type type)
    {
        // Unwrapping first means int? comes back as int? instead of a nested Nullable. Reference
        // types such as string are returned unchanged.
        type = Nullable.GetUnderlyingType(type) ?? type;

        if (!type.IsValueType)
        {
            return type;
        }

        return typeof(Nullable<>).MakeGenericType(type);
    }
}
