/*
 * Exposes the column metadata of one table in the project database as a REST resource. GetData
 * fills the result set from AllColumns, while Update, Delete and Insert each call PreventDefault
 * instead of writing data. AllColumns reads the schema JSON of the database model with Id "0". It
 * finds the table whose API key matches the "DbEntities" navigation identifier and builds a model
 * for each of its columns, or only for the column named by the "DbColumns" identifier. If both
 * identifiers are given and nothing matches, it raises a 404 REST error.
 */
using PelneLia.Data;
using PelneLia.Models;
using PelneLia.Services.Rest;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace PelneLia.Rules
{
    public class DbColumnsBusinessRules : SharedBusinessRules
    {

        #region Update

        /// <summary>
        /// Updates are stopped with PreventDefault, so no column data is written by this rule.
        /// </summary>
        [Rule("Update")]
        public void UpdateImplementation(DbColumnsModel instance)
        {
            PreventDefault();
        }

        #endregion

        #region GetData

        [Rule("GetData")]
        public void GetDataImplementation(DbColumnsModel instance)
        {
            // The result set is the full list from AllColumns, filtered there by the current
            // navigation identifiers.
            ResultSetArray = AllColumns();
        }

        /// <summary>
        /// Lists the columns of the selected table in the project database.
        /// </summary>
        /// <returns>The list of column models.</returns>
        public static List<DbColumnsModel> AllColumns()
        {
            List<DbColumnsModel> result = new List<DbColumnsModel>();

            // Without a project the method returns an empty list before the 404 check can run.
            var project = ProjectsBusinessRules.FindProject();
            if (project == null)
                return result;

            var databases = RESTfulResource.Current.LookupNavigationIdentifier("Databases");
            var tables = RESTfulResource.Current.LookupNavigationIdentifier("DbEntities");
            // A null columns value means no specific column was requested, so every column of the
            // table is returned.
            var columns = RESTfulResource.Current.LookupNavigationIdentifier("DbColumns");

            // Get the schema, which has a table object:
            DatabasesModel model = new DatabasesModel() { Id = "0" };
            JObject schema = model.ReadSchemaFieldValusAsJson();
            JToken schemaTables = schema.SelectToken("table");
            if (schemaTables != null)
            {
                // A schema with a single table holds an object rather than an array, so it is
                // wrapped to let the loop treat both shapes alike.
                if (schemaTables is JObject)
                    schemaTables = new JArray(schemaTables);

                // The same set goes to ToApiKey for every table, so a table's key may depend on
                // the tables before it in schema order.
                HashSet<string> tableNames = new HashSet<string>();
                foreach (var table in schemaTables)
                {
                    string name = (string) table["name"];
                    string schemaName = (string) table["schema"];
                    // For example, table "Orders" in schema "dbo" starts as "Orders", but in
                    // schema "sales" it starts as "sales-Orders" before ToApiKey converts it.
                    string apiKey = name;
                    if (schemaName != "dbo")
                        apiKey = schemaName + "-" + apiKey;
                    apiKey = ProjectsModel.ToApiKey(apiKey, tableNames);
                    if (!apiKey.Equals(tables[0].Value))
                        continue;

                    var columnsToken = table.SelectToken("columns.column");
                    // A matching table with no columns ends the search with an empty result.
                    if (columnsToken == null)
                        break;
                    if (columnsToken is JObject)
                        columnsToken = new JArray(columnsToken);

                    // Get an array of primary key column names:
                    List<string> primaryKeys = new List<string>();
                    var pks = table.SelectToken("primaryKey.primaryKeyColumn");
                    // A single primary key column arrives as an object and is wrapped the same way
                    // as tables and columns.
                    if (pks is JObject)
                        pks = new JArray(pks);
                    if (pks != null)
                    {
                        // Column names are collected here so that PrimaryKey can be set by an
                        // exact name match below.
                        foreach (JObject pk in pks)
                            primaryKeys.Add((string) pk["columnName"]);
                    }

                    // Columns have a name and dataType (each is unique):
                    HashSet<string> columnNames = new HashSet<string>();
                    foreach (var column in columnsToken)
                    {
                        string columnName = (string) column["name"];
                        string columnApiKey = ProjectsModel.ToApiKey(columnName, columnNames);
                        // When a column identifier is present, only the column whose API key
                        // equals it is added.
                        if (columns == null || columnApiKey.Equals(columns[0].Value))
                        {
                            DbColumnsModel columnModel = new DbColumnsModel()
                            {
                                Id = columnApiKey,
                                Name = columnName,
                                Type = (string) column["type"],
                                DataType = (string) column["dataType"],
                                PrimaryKey = primaryKeys.Contains(columnName)
                            };

                            var length = column["length"];
                            if (length != null)
                                columnModel.Length = Convert.ToInt32(length);

                            var identity = column["identity"];
                            // Identity, readOnly, onDemand and computed default to false unless
                            // present and true, while allowNulls and allowQBE default to true
                            // unless present and false.
                            columnModel.Identity = identity != null && true.Equals(Convert.ToBoolean(identity));

                            var allowNulls = column["allowNulls"];
                            columnModel.AllowNulls = allowNulls == null || !false.Equals(Convert.ToBoolean(allowNulls));

                            var readOnly = column["readOnly"];
                            columnModel.ReadOnly = readOnly != null && true.Equals(Convert.ToBoolean(readOnly));

                            var allowQBE = column["allowQBE"];
                            columnModel.AllowQBE = allowQBE == null || !false.Equals(Convert.ToBoolean(allowQBE));

                            var onDemand = column["onDemand"];
                            columnModel.OnDemand = onDemand != null && true.Equals(Convert.ToBoolean(onDemand));

                            var computed = column["computed"];
                            columnModel.Computed = computed != null && true.Equals(Convert.ToBoolean(computed));

                            var defaultValue = column["default"];
                            if (defaultValue != null)
                                columnModel.Default = (string) defaultValue;

                            result.Add(columnModel);
                        }
                    }

                    // Only the first table whose key matches is processed.
                    break;
                }
            }

            // The 404 is raised only when a specific column was requested, so an unmatched table
            // with no column identifier returns an empty list.
            if (result.Count == 0 && tables != null && columns != null)
                RESTfulResource.ThrowError(404, "invalid_path", "The \"{0}\".\"{1}\" column does not exist in the '{2}' project database.", tables[0].Value, columns[0].Value, databases[0].Value);
            return result;
        }

        #endregion

        #region Delete

        /// <summary>
        /// Deletes are stopped with PreventDefault, just like updates.
        /// </summary>
        [Rule("Delete")]
        public void DeleteImplementation(DbColumnsModel instance)
        {
            PreventDefault();
        }

        #endregion

        #region Insert

        /// <summary>
        /// Inserts are also stopped with PreventDefault.
        /// </summary>
        [Rule("Insert")]
        public void InsertImplementation(DbColumnsModel instance)
        {
            PreventDefault();
        }

        #endregion
    }
}
