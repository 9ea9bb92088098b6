/*
 * Serves the current project's database tables as a REST resource. The Update, Insert and Delete
 * rules only call PreventDefault, and GetData fills ResultSetArray from AllEntities. AllEntities
 * reads the table list from the schema of the database with Id "0", builds an API key for each
 * table, and keeps just one entity when the URL names one.
 */
using Newtonsoft.Json.Linq;
using PelneLia.Data;
using PelneLia.Models;
using PelneLia.Services.Rest;
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;

namespace PelneLia.Rules
{
    public class DbEntitiesBusinessRules : SharedBusinessRules
    {
        [Rule("Update")]
        public void UpdateImplementation(DbEntitiesModel instance)
        {
            PreventDefault();
        }

        [Rule("GetData")]
        public void GetDataImplementation(DbEntitiesModel instance)
        {
            ResultSetArray = AllEntities();
        }

        public static List<DbEntitiesModel> AllEntities()
        {
            List<DbEntitiesModel> Entities = new List<DbEntitiesModel>();
            // With no project, an empty list is returned and no 404 is raised.
            var Project = ProjectsBusinessRules.FindProject();
            if (Project == null)
            {
                return Entities;
            }
            var DatabaseIdentifier = RESTfulResource.Current.LookupNavigationIdentifier("Databases");
            var EntityIdentifier = RESTfulResource.Current.LookupNavigationIdentifier("DbEntities");

            DatabasesModel Database = new DatabasesModel {Id = "0"};
           
          HashSet<string> Schemas = new HashSet<string>();
            JObject SchemaValues = Database.ReadSchemaFieldValusAsJson();
            var Tables = SchemaValues.SelectToken("table");
            if (Tables != null)
            {
                if (Tables is JObject)
                {
                    // A lone table may arrive as an object, not an array, so it is wrapped to let
                    // the loop treat both alike.
                    Tables = new JArray(Tables);
                }
                HashSet<string> ApiKeys = new HashSet<string>();
                  foreach (var table in Tables)
                {
                    string EntityName = (string)table["name"];
                    string EntitySchema = (string)table["schema"];        
                        string EntityKey = EntityName;
                        // Non-dbo tables get their schema prefixed, e.g. schema "sales" and table
                        // "Orders" give "sales-Orders" before conversion.
                        if (EntitySchema != "dbo")
                        {
                            EntityKey = EntitySchema + '-' + EntityKey;
                        }
                        // The same ApiKeys set is passed for every table, so each conversion can
                        // see the keys made earlier in the loop.
                        EntityKey = ProjectsModel.ToApiKey(EntityKey, ApiKeys);
                    // With no entity named in the URL every table is kept; otherwise only the
                    // table whose key equals that identifier.
                    if (EntityIdentifier == null || EntityKey.Equals(EntityIdentifier[0].Value))
                        {
                            Entities.Add(new DbEntitiesModel {Id = EntityKey, Name = EntityName, Schema = EntitySchema, DisplayName = EntityName});
                            Schemas.Add(EntitySchema);
                        }
                    }
                // Names are schema-qualified only when the kept entities span more than one
                // schema.
                if (Schemas.Count > 1)
                {
                    foreach (var entity in Entities)
                    {
                        entity.DisplayName = entity.Schema + '.' + entity.Name;
                    }
                }
            }
            if (Entities.Count == 0 && EntityIdentifier != null) //only consider this an error if the URL is specific to something that doesn't exist
            {
                RESTfulResource.ThrowError(404, "invalid_path", "The '{0}' entity does not exist in the '{1}' project database.", EntityIdentifier[0].Value, DatabaseIdentifier[0].Value);
            }
            return Entities;
        }

        [Rule("Delete")]
        public void DeleteImplementation(DbEntitiesModel instance)
        {
            // Delete, like Update and Insert, only calls PreventDefault.
            PreventDefault();
        }

        [Rule("Insert")]
        public void InsertImplementation(DbEntitiesModel instance)
        {
            PreventDefault();
        }
   }
}
