/*
 * Builds MySQL statement text for bulk insert, update, delete and truncate by reflecting over an
 * entity type's public properties and turning each value into an inline SQL literal. Properties
 * rejected by IsClass or IsNotMapped are never written, and identity columns are left out of
 * UPDATE SET lists and of INSERT column lists, except Guid identity columns. Table names come from
 * [Table] or the type name, column names from ToSnakeCase, and key handling from the first [Key]
 * property found. Nothing is executed; callers receive strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Lambda.DbTools.Repositories.Base;

public class MySqlBulkQueryGenerator<T>
{
    public string InsertQuery(Type type, List<T> entities)
    {
        var properties = type.GetProperties();
        // Columns and value tuples come from the same properties array in the same order with
        // ignoreKey true, so the nth column lines up with the nth value. Example: Id int identity,
        // Name "Pen", Price 1.5 gives "(name,price)" and " ( 'Pen' , 1.5 )".
        var query = $"INSERT INTO {GetTableName(type)} ({GetEntityColumn(properties, true)}) VALUES ";

        for (var e = 0; e < entities.Count; e++)
        {
            var entity = entities[e];
            // An empty list adds no row, so the text ends "VALUES  ;".
            if (e > 0)
            {
                query += " , ";
            }

            query += " (" + GetEntityValue(properties, entity, true) + ")";
        }

        query += " ;";
        return query;
    }

    public string UpdateQuery(Type type, List<T> entities)
    {
        // Updates are matched on the key column, so a type with no [Key] property is rejected
        // before any text is built.
        if (!HaveKey(type))
        {
            throw new NotSupportedException();
        }

        var properties = type.GetProperties();
        var query = "";
        for (int index = 0; index < entities.Count; index++)
        {
            var item = entities[index];
            // One UPDATE per entity, each ending in a semicolon and CRLF. The WHERE uses only the
            // first [Key] property; the SET list keeps a non-identity key column with its current
            // value.
            var queryItem =
                $"UPDATE  {GetTableName(type)} SET {UpdateColumnValues(properties, item)} WHERE {GetKeyName(type)} = {GetKeyValue(properties, item)};";
            query += queryItem + "\r\n";
        }

        return query;
    }

    public string DeleteQuery(Type type, List<T> entities)
    {
        var properties = type.GetProperties();
        // Without a [Key] a row is identified by all its mapped scalar columns, so each entity
        // gets its own DELETE; with a key, all entities go into one DELETE ... IN (...) that has
        // no trailing semicolon.
        if (!HaveKey(type))
        {
            var query = "";
            foreach (var item in entities)
            {
                query += $"DELETE FROM {GetTableName(type)}  WHERE  ({DeleteIdWithoutKey(properties, item)}) ;\r\n";
            }

            return query;
        }

        return $"DELETE FROM {GetTableName(type)} WHERE {GetKeyName(type)} IN ({DeleteIdWithKey(properties, entities)})";
    }

    #region Private Query Generator

    /// <summary>
    /// Each entity adds its key literal and a comma, e.g. keys 4, 7, 9 give "4,7,9," before the
    /// last comma is removed. An empty list leaves the string empty, so Remove(-1) throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private string DeleteIdWithKey(PropertyInfo[] properties, List<T> entities)
    {
        var query = "";
        foreach (var entity in entities)
        {
            foreach (var property in properties)
            {
                foreach (var attribute in property.GetCustomAttributes(true))
                {
                    if (attribute is KeyAttribute)
                    {
                        var value = property.GetValue(entity);
                        query += TypeValue(property, value);
                    }
                }
            }

            query += ",";
        }

        query = query.Remove(query.Length - 1);

        return query;
    }

    /// <summary>
    /// Appends " col &lt;=&gt; literal AND" per mapped scalar property, then trims the final "AND".
    /// MySQL's &lt;=&gt; is null-safe equality, so a NULL column still matches an entity's null
    /// value, which = would not.
    /// </summary>
    private string DeleteIdWithoutKey(PropertyInfo[] properties, T entity)
    {
        var query = "";
        foreach (var prop in properties)
        {
            if (!IsClass(prop) && !IsNotMapped(prop))
            {
                var value = prop.GetValue(entity);
                query += $" {ToSnakeCase(prop.Name)} <=> {TypeValue(prop, value)} ";
                query += "AND";
            }
        }

        query = query.Substring(0, query.Length - 3);
        return query;
    }

    /// <summary>
    /// Produces "col = VALUES(col)" pairs, the form MySQL accepts after ON DUPLICATE KEY UPDATE,
    /// with the same exclusions as UpdateColumnValues.
    /// </summary>
    private string GetUpdateColumn(PropertyInfo[] properties)
    {
        var query = "";

        foreach (var prop in properties)
        {
            if (!IsIdentityColumn(prop) && !IsClass(prop) && !IsNotMapped(prop))
            {
                query += $" {ToSnakeCase(prop.Name)} = VALUES({ToSnakeCase(prop.Name)})";
                query += ",";
            }
        }

        query = query.Substring(0, query.Length - 1);
        return query;
    }

    private string GetKeyValue(PropertyInfo[] properties, T entity)
    {
        foreach (var prop in properties)
        {
            if (prop.IsDefined(typeof(KeyAttribute), true))
            {
                var value = prop.GetValue(entity);
                return TypeValue(prop, value);
            }
        }

        return "";
    }

    /// <summary>
    /// The list starts with two spaces and each assignment ends with a comma that the final
    /// Substring drops: Name "Pen" and Price 1.5 give "   name = 'Pen' , price = 1.5 ". If nothing
    /// qualifies, one space remains.
    /// </summary>
    private string UpdateColumnValues(PropertyInfo[] properties, T entity)
    {
        var query = "  ";

        foreach (var prop in properties)
        {
            if (!IsIdentityColumn(prop) && !IsClass(prop) && !IsNotMapped(prop))
            {
                var value = prop.GetValue(entity);
                query += $" {ToSnakeCase(prop.Name)} = {TypeValue(prop, value)} ";
                query += ",";
            }
        }

        query = query.Substring(0, query.Length - 1);
        return query;
    }

    #endregion

    #region BulkInsert

    /// <summary>
    /// The first [Table] wins, giving "schema.name" or "name"; without one the CLR type name is
    /// used as is, not snake-cased.
    /// </summary>
    private string GetTableName(Type type)
    {
        foreach (var item in type.GetCustomAttributes(true))
        {
            if (item is TableAttribute tableAttribute)
            {
                if (string.IsNullOrEmpty(tableAttribute.Schema))
                {
                    return tableAttribute.Name;
                }
                else
                {
                    return tableAttribute.Schema + "." + tableAttribute.Name;
                }
            }
        }

        return type.Name;
    }

    /// <summary>
    /// Puts an underscore before every upper-case letter after the first, so "OrderId" becomes
    /// "order_id" and "HTTPCode" becomes "h_t_t_p_code".
    /// </summary>
    private string CamelCaseToMySql(string value)
    {
        string sanitizedValue = "";
        for (int i = 0; i < value.Length; i++)
        {
            if (i == 0)
            {
                sanitizedValue = value[i].ToString().ToLower();
            }
            else if (char.IsUpper(value[i]))
            {
                sanitizedValue += "_";
                sanitizedValue += value[i].ToString().ToLower();
            }
            else
            {
                sanitizedValue += value[i].ToString().ToLower();
            }
        }

        return sanitizedValue;
    }

    #endregion

    #region TruncateTable

    /// <summary>
    /// The generic argument, not a passed Type, decides the table.
    /// </summary>
    public string TruncateTableQuery()
    {
        return "TRUNCATE TABLE " + GetTableName(typeof(T));
    }

    #endregion

    #region HelperFunctions

    #region BulkInsert

    /// <summary>
    /// With ignoreKey true a property passes the first test if it is Guid or Guid? or not an
    /// identity column; with ignoreKey false every property passes.
    /// </summary>
    private string GetEntityColumn(PropertyInfo[] properties, bool ignoreKey)
    {
        var query = "";
        foreach (var prop in properties)
        {
            if (!(prop.PropertyType != typeof(Guid) & prop.PropertyType != typeof(Guid?) & ignoreKey) || !IsIdentityColumn(prop))
            {
                if (!IsClass(prop) && !IsNotMapped(prop))
                {
                    query += ToSnakeCase(prop.Name);
                    query += ",";
                }
            }
        }

        // If no property qualifies the string is empty and Substring(0, -1) throws
        // ArgumentOutOfRangeException.
        query = query.Substring(0, query.Length - 1);
        return query;
    }

    private string ToSnakeCase(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;
        var startUnderscores = Regex.Match(input, @"^_+");
        // Splits only where a lower-case letter or digit meets a capital: "Address2Line" gives
        // "address2_line", while "HTTPCode" gives "httpcode". Leading underscores are prepended to
        // the result.
        return startUnderscores + Regex.Replace(input, @"([a-z0-9])([A-Z])", "$1_$2").ToLower();
    }
    
    /// <summary>
    /// Nullable is unwrapped first, so int? counts as int. Only the listed scalars, enums and
    /// DateTime count as columns; byte, DateTimeOffset, byte[] or navigation properties return true
    /// and are left out of column and value lists.
    /// </summary>
    private bool IsClass(PropertyInfo property)
    {
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        if (type == typeof(string) ||
            type == typeof(bool) ||
            type == typeof(int) ||
            type == typeof(long) ||
            type == typeof(decimal) ||
            type == typeof(double) ||
            type == typeof(short) ||
            type == typeof(char) ||
            type == typeof(float) ||
            type == typeof(Guid) ||
            type.IsEnum ||
            type == typeof(DateTime))
        {
            return false;
        }

        return true;
    }

    private bool IsIdentityColumn(PropertyInfo property)
    {
        foreach (var item in property.GetCustomAttributes(true))
        {
            if (item is DatabaseGeneratedAttribute databaseGenerated)
            {
                if (databaseGenerated.DatabaseGeneratedOption ==
                    DatabaseGeneratedOption.Identity)
                {
                    return true;
                }
            }
        }

        return false;
    }

    //Ex: '1',3,'NameValue'
    private string GetEntityValue(PropertyInfo[] properties, T entity, bool ignoreKey)
    {
        var query = "";

        foreach (var prop in properties)
        {
            // A Guid identity column that GetEntityColumn kept gets a fresh Guid literal when null
            // or Guid.Empty; otherwise its value is written.
            if ((prop.PropertyType == typeof(Guid) || prop.PropertyType == typeof(Guid?)) && !IsNotMapped(prop))
            {
                var value = prop.GetValue(entity);

                if (ignoreKey && (value == null || value.Equals(Guid.Empty)) && IsIdentityColumn(prop))
                {
                    query += $"'{Guid.NewGuid()}'";
                }
                else
                {
                    query += " " + TypeValue(prop, value) + " ";
                }
            }
            else
            {
                // Skipping non-Guid identity columns mirrors GetEntityColumn so value and column
                // counts match.
                if (ignoreKey && IsIdentityColumn(prop))
                {
                    continue;
                }

                if (IsClass(prop) || IsNotMapped(prop))
                {
                    continue;
                }

                var value = prop.GetValue(entity);

                query += " " + TypeValue(prop, value) + " ";
            }

            query += ",";
        }

        query = query.Substring(0, query.Length - 1);
        return query;
    }

    #region Query Utils

    /// <summary>
    /// Chooses the literal form by the property's declared type with Nullable unwrapped; null of
    /// any type becomes NULL.
    /// </summary>
    private string TypeValue(PropertyInfo property, object value)
    {
        if (value == null)
        {
            return "NULL";
        }

        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

        if (type == typeof(string) ||
            type == typeof(char) ||
            type == typeof(Guid))
        {
            // Escaped then quoted, so O'Brien becomes 'O\'Brien'.
            return "'" + EscapeString(value.ToString()) + "'";
        }

        if (type == typeof(int) ||
            type == typeof(long) ||
            type == typeof(decimal) ||
            type == typeof(double) ||
            type == typeof(short) ||
            type == typeof(float))
        {
            // Invariant culture keeps 1.5 as "1.5" even where the current culture writes "1,5".
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        if (type == typeof(DateTime))
        {
            // Fractional seconds are dropped and DateTime.Kind is ignored.
            return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
        }

        if (type == typeof(bool))
        {
            return (bool)value ? "TRUE" : "FALSE";
        }

        if (type.IsEnum)
        {
            // An enum on a varchar column is written as its quoted name, e.g. 'Active'; otherwise
            // as its underlying integer, so a member valued 2 becomes 2.
            if (IsEnumString(property))
            {
                return "'" + value + "'";
            }

            var convertNumberValue = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()));

            return $"{convertNumberValue}";
        }

        // Other types use their own ToString under the current culture, unquoted.
        return $"{value}";
    }

    //Check if class have primary key
    private bool HaveKey(Type type)
    {
        foreach (PropertyInfo prop in type.GetProperties())
        {
            foreach (var custom in prop.GetCustomAttributes(true))
            {
                if (custom is KeyAttribute)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private bool IsEnumString(PropertyInfo property)
    {
        foreach (var custom in property.GetCustomAttributes(false))
        {
            if (custom is ColumnAttribute columnAttribute)
            {
                // Contains is case-sensitive, so "varchar(20)" and "nvarchar" match but
                // "VARCHAR(20)" does not.
                if (columnAttribute.TypeName != null && columnAttribute.TypeName.Contains("varchar"))
                    return true;
            }
        }

        return false;
    }

    private bool IsNotMapped(PropertyInfo property)
    {
        foreach (var custom in property.GetCustomAttributes(true))
        {
            if (custom is NotMappedAttribute)
            {
                return true;
            }
        }

        return false;
    }

    private string GetKeyName(Type type)
    {
        foreach (PropertyInfo prop in type.GetProperties())
        {
            foreach (var custom in prop.GetCustomAttributes(true))
            {
                if (custom is KeyAttribute)
                {
                    return ToSnakeCase(prop.Name);
                }
            }
        }

        return "";
    }

    private string EscapeString(string input)
    {
        // Backslashes are doubled first so the ones added before quotes are not doubled again:
        // a\b'{x} becomes a\\b\'{{x}}.
        input = input.Replace(@"\", @"\\");
        input = input.Replace(@"""", @"\""");
        input = input.Replace(@"{", @"{{");
        input = input.Replace(@"}", @"}}");
        input = input.Replace(@"'", @"\'");
        return input;
    }

    #endregion

    #endregion

    #endregion
}
