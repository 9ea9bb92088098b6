/*
 * Registers seven blob handlers with the inherited BlobFactory registry, one per stored table
 * column, through a single static Initialize method. Each registration pairs a handler key with
 * SQL identifiers for where the blob lives and with plain names for the same table and column.
 */
using System.Web;

namespace PelneLia.Handlers
{
    public class BlobFactoryConfig : BlobFactory
    {
        /// <summary>
        /// Holds no state of its own; every effect goes through the inherited RegisterHandler.
        /// </summary>
        public static void Initialize()
        {
            // Arguments are the handler key, the double-quoted schema-qualified table, the quoted
            // blob column, the quoted key columns, a label, then the table and column names
            // unquoted.
            RegisterHandler(
                    "ProjectsSettings",
                    "\"dbo\".\"Projects\"",
                    "\"Settings\"",
                    new string[] { "\"Id\"" },
                    "Projects Settings",
                    "Projects",
                    "Settings"
                );

            RegisterHandler(
                    "ProjectsConfig",
                    "\"dbo\".\"Projects\"",
                    "\"Config\"",
                    new string[] { "\"Id\"" },
                    "Projects Config",
                    "Projects",
                    "Config"
                );
            
            RegisterHandler(
                    "ProjectsThemes",
                    "\"dbo\".\"Projects\"",
                    "\"Themes\"",
                    new string[] { "\"Id\"" },
                    "Projects Themes",
                    "Projects",
                    "Themes"
                );

            // Models rows are keyed by Name rather than Id.
            RegisterHandler(
                    "ModelsDefinition",
                    "\"dbo\".\"Models\"",
                    "\"Definition\"",
                    new string[] { "\"Name\"" },
                    "Models Model JSON",
                    "Models",
                    "Definition"
                );

            // This entry and the Objects one pass an empty quoted table identifier and a label
            // beginning with a space, unlike the others.
            RegisterHandler(
                    "HieararchiesDefinition",
                    "\"\"",
                    "\"Definition\"",
                    new string[] { "\"Name\"" },
                    " Json",
                    "Hierarchies",
                    "Definition"
                );

            RegisterHandler(
                    "ObjectsDefinition",
                    "\"\"",
                    "\"Definition\"",
                    new string[] { "\"Name\"" },
                    " Definition",
                    "Objects",
                    "Definition"
                );

            // Databases rows use the Id key, like the Projects entries.
            RegisterHandler(
                    "DatabasesSchema",
                    "\"dbo\".\"Databases\"",
                    "\"Schema\"",
                    new string[] { "\"Id\"" },
                    "Databases Schema",
                    "Databases",
                    "Schema"
                );
        }
    }
}
