/*
 * Reads stored procedure metadata from a SQL Server database. GetStoredProcedures lists the
 * procedures, then fills in full details only for those named in spNames: parameters from
 * INFORMATION_SCHEMA.PARAMETERS and result columns from sp_describe_first_result_set. Every other
 * procedure gets just an int returnValue output parameter, and each full parameter list also ends
 * with that entry. Type names are turned into CLR types through the Extensions mapping.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Radzen.Design;

namespace Radzen.Server
{
    /// <summary>
    /// Parameters and Result stay null until GetStoredProcedures fills them. Result also stays null
    /// for procedures not in spNames, or whose result set could not be described.
    /// </summary>
    public class StoredProcedure
    {
        public string Schema { get; set; }

        public string Name { get; set; }

        public string SchemaAndName { get; set; }

        public IEnumerable<StoredProcedureParameter> Parameters { get; set; }

        public IEnumerable<StoredProcedureResultProperty> Result { get; set; }
    }

    public class StoredProcedureParameter
    {
        public string Name { get; set; }

        public Type ClrType { get; set; }

        public bool Nullable { get; set; }

        public bool Output { get; set; }

        public bool Input { get; set; }

        public string SqlDbTypeName { get; set; }

        public int? Size { get; set; }
    }

    public class StoredProcedureResultProperty
    {
        public string Name { get; set; }

        public Type ClrType { get; set; }

        public string Type { get; set; }
    }

    static public class StoredProcedures
    {
        public static IEnumerable<StoredProcedure> GetStoredProcedures(string connectionString, IEnumerable<string> spNames)
        {
            var result = new List<StoredProcedure>();

            // Skips procedures with an empty name or with "aspnet" anywhere in the name.
            DatabaseService.ExecuteReader(DatabaseType.MSSQL, connectionString, @"
SELECT ROUTINE_SCHEMA, ROUTINE_NAME FROM INFORMATION_SCHEMA.ROUTINES
WHERE ROUTINE_TYPE = 'PROCEDURE' AND ROUTINE_NAME != '' AND CHARINDEX('aspnet',ROUTINE_NAME) = 0 ORDER BY ROUTINE_NAME;", reader => {
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    var schema = reader["ROUTINE_SCHEMA"].ToString();
                    var name = reader["ROUTINE_NAME"].ToString();

                    // Each part gets an upper-case first letter before joining, so schema "dbo"
                    // and name "getOrders" give "DboGetOrders" before Template.TrimAll.
                    result.Add(new StoredProcedure() { Schema = schema, Name = name, SchemaAndName = Template.TrimAll(schema.UpperFirst() + name.UpperFirst()) });
                }
            }
            });

            foreach (var s in result)
            {
                 // Entries in spNames take the form "schema.name". If spNames is null, every
                 // procedure gets only the returnValue parameter.
                 if (spNames != null && spNames.Contains($"{s.Schema}.{s.Name}"))
                 {
                    s.Parameters = GetStoredProcedureParameters(connectionString, s.Schema, s.Name);
                    // A failure to describe the result set is ignored, leaving Result null while
                    // the parameters are kept.
                    try
                    {
                        s.Result = GetStoredProcedureResult(connectionString, s.Schema, s.Name);
                    }
                    catch
                    {
                    }
                 }
                 else
                 {
                     s.Parameters = new [] { new StoredProcedureParameter() { Name = "returnValue", ClrType = typeof(int), Output = true, Nullable = false, SqlDbTypeName = "SqlDbType.Int" } };
                 }
            }

            return result;
        }

        public static List<StoredProcedureParameter> GetStoredProcedureParameters(string connectionString, string schema, string name)
        {
            var result = new List<StoredProcedureParameter>();

            // Single quotes are doubled because schema and name go inside string literals in the
            // query.
            var escapedSchema = schema?.Replace("'", "''");
            var escapedName = name?.Replace("'", "''");

            try
            {
            // PARAMETER_MODE is IN, OUT or INOUT, so an INOUT parameter has both Input and Output
            // set.
            DatabaseService.ExecuteReader(DatabaseType.MSSQL, connectionString, @$"
    SELECT PARAMETER_NAME, DATA_TYPE, CAST(IIF(PARAMETER_MODE LIKE '%OUT%',1,0) AS BIT) AS OUTPUT, CAST(IIF(PARAMETER_MODE LIKE '%IN%',1,0) AS BIT) AS INPUT, CHARACTER_MAXIMUM_LENGTH
    FROM INFORMATION_SCHEMA.PARAMETERS
    WHERE SPECIFIC_SCHEMA = '{escapedSchema}' AND SPECIFIC_NAME = '{escapedName}';",
            reader => {
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    var parameterName = reader["PARAMETER_NAME"].ToString();
                    var dataType = reader["DATA_TYPE"];
                    var output = (bool)reader["OUTPUT"];
                    var input = (bool)reader["INPUT"];
                    var size = reader["CHARACTER_MAXIMUM_LENGTH"] != DBNull.Value ? (int?)reader["CHARACTER_MAXIMUM_LENGTH"] : -1;

                    // The leading @ is removed and the CLR type is always the nullable form. For
                    // example, DATA_TYPE "int" gives int? and SqlDbTypeName "SqlDbType.Int", while
                    // a null length gives Size -1.
                    result.Add(new StoredProcedureParameter() { Name = parameterName.Replace("@", ""), ClrType = dataType != DBNull.Value ? dataType.ToString().ToClrType(true) : typeof(object), Output = output, Input = input, Nullable = true, SqlDbTypeName = dataType != DBNull.Value ? $"SqlDbType.{Enum.GetName(typeof(SqlDbType), dataType.ToString().ToSqlDbType())}" : "SqlDbType.Variant", Size = size.HasValue ? size : -1 });
                }
            }
            });
            }
            catch {}

            // Any query error above is swallowed and the rows already read are kept, so the return
            // value entry is always appended last.
            result.Add(new StoredProcedureParameter() { Name = "returnValue", ClrType = typeof(int), Output = true, Nullable = false, SqlDbTypeName = "SqlDbType.Int" });

            return result;
        }

        public static List<StoredProcedureResultProperty> GetStoredProcedureResult(string connectionString, string schema, string name)
        {
            var result = new List<StoredProcedureResultProperty>();

            // Closing brackets are doubled for the bracketed identifier, then single quotes for
            // the N'' literal. For example, name "a]b" under "dbo" gives "[dbo].[a]]b]".
            var procedure = $"[{schema?.Replace("]", "]]")}].[{name?.Replace("]", "]]")}]".Replace("'", "''");

            DatabaseService.ExecuteReader(DatabaseType.MSSQL, connectionString, $"EXEC dbo.sp_describe_first_result_set N'{procedure}';", reader => {
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    var columnName = reader["name"].ToString();
                    var dataType = reader["system_type_name"].ToString();
                    // There is one row per column of the first result set. is_nullable decides
                    // whether value types become nullable, and a type such as "decimal(18,2)"
                    // loses its size in ToSqlDbType. Errors here reach the caller.
                    var nullable = (bool)reader["is_nullable"];

                    result.Add(new StoredProcedureResultProperty() { Name = columnName, Type = dataType, ClrType = dataType.ToClrType(nullable)});
                }
            }
            });

            return result;
        }
    }
}
