/*
 * Lists a project's data models by scanning its controllers folder for *.model.xml files and
 * reading the root m:dataModel element of each. GetData passes AllModels' list to the result set.
 * downloadDefinition writes a model's definition text to the output stream as JSON. Delete, Update
 * and Insert call PreventDefault and then throw. When the resource path holds a Models identifier,
 * the scan narrows to that one file name, and finding nothing becomes a 404 error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using PelneLia.Data;
using PelneLia.Models;

namespace PelneLia.Rules
{
    public class ModelsBusinessRules : BusinessRules
    {
        [PelneLia.Data.Rule("Delete")]
        public void DeleteImplementation(ModelsModel instance)
        {
            PreventDefault();
            throw new Exception("'Models' Delete is not implemented");
        }
        
        [PelneLia.Data.Rule("GetData")]
        public void GetDataImplementation(ModelsModel instance)
        {
            ResultSetArray = AllModels().ToArray();
        }

        public static List<ModelsModel> AllModels()
        {
            List<ModelsModel> models = new List<ModelsModel>();
            ProjectsModel project = ProjectsBusinessRules.FindProject();
            // A missing project or controllers folder returns an empty list early, so no 404 is
            // raised here even when an identifier was given.
            if (project == null)
            {
                return models;
            }

            string controllersFolder = project.GetControllersFolder();

            if (controllersFolder == null)
            {
                return models;
            }

            // override the filter if given explicit identifier
            string pattern = "*.model.xml";
            bool validIdentifier = true;
            FieldValue[] identifier = PelneLia.Services.Rest.RESTfulResource.Current.LookupNavigationIdentifier("Models");
            if (identifier != null)
            {
                string identifierName = Convert.ToString(identifier[0].Value);
                // An identifier containing characters that are invalid in file names skips the
                // directory search and leaves modelFiles empty. That empty result then triggers
                // the 404 below.
                validIdentifier = identifierName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0;
                // For example, identifier Orders gives the pattern Orders.model.xml.
                pattern = string.Concat(identifier[0].Value, ".model.xml");
            }

            string[] modelFiles = validIdentifier ? System.IO.Directory.GetFiles(controllersFolder, pattern) : new string[0];
            {
                foreach (string fileName in modelFiles)
                {
                    // A file that cannot be parsed is passed over by the empty catch, so the
                    // remaining files are still listed.
                    try
                    {
                        System.Xml.XPath.XPathDocument doc = new System.Xml.XPath.XPathDocument(fileName);
                        System.Xml.XPath.XPathNavigator nav = doc.CreateNavigator();
                        System.Xml.XmlNamespaceManager manager = new System.Xml.XmlNamespaceManager(nav.NameTable);
                        manager.AddNamespace("m", @"urn:schemas-velsalia-com:data-model");
                        System.Xml.XPath.XPathNavigator modelNode = nav.SelectSingleNode("/m:dataModel", manager);
                        // Files without an m:dataModel root in this namespace are not listed.
                        if (modelNode != null)
                        {
                            string modelName = System.IO.Path.GetFileName(fileName);
                            // Strips the suffix from the file name, so Orders.model.xml becomes
                            // the model name Orders.
                            modelName = modelName.Substring(0, modelName.Length - ".model.xml".Length);
                            ModelsModel model = new ModelsModel()
                            {
                                Name = modelName,
                                BaseSchema = modelNode.GetAttribute("baseSchema", String.Empty),
                                BaseTable = modelNode.GetAttribute("baseTable", String.Empty),
                                Alias = modelNode.GetAttribute("alias", String.Empty),
                                Definition = "{}"
                            };

                            System.Xml.XPath.XPathNavigator node = modelNode.SelectSingleNode("m:details/m:detail", manager);
                            // HasDetails is true when the model has at least one
                            // m:details/m:detail element.
                            model.HasDetails = node != null;

                            models.Add(model);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // The 404 applies only to a request for a named model; a plain listing may
            // legitimately be empty.
            if (models.Count == 0 && identifier != null)
                PelneLia.Services.Rest.RESTfulResource.ThrowError(404, "invalid_path", "The '{0}' model does not exist in the project.", identifier[0].Value);
            return models;
        }
        
        [PelneLia.Data.Rule("Update")]
        public void UpdateImplementation(ModelsModel instance)
        {
            PreventDefault();

            throw new Exception("'Models' Update is not implemented");
        }

        [PelneLia.Data.Rule("downloadDefinition")]
        public void downloadDefinitionImplementation(ModelsModel model)
        {
            PreventDefault();
            // Here the Definition field carries the output stream. The definition text comes from
            // ReadDefinitionFieldValue, is encoded as UTF-8 and written to that stream, and the
            // blob handler gets a JSON content type and the file name Name.model.xml.
            System.IO.Stream outputStream = (System.IO.Stream)model.Definition;

            string data = Convert.ToString(model.ReadDefinitionFieldValue());
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(data);
            outputStream.Write(buffer, 0, buffer.Length);
            PelneLia.Handlers.BlobHandlerInfo.Current.ContentType = "application/json";
            PelneLia.Handlers.BlobHandlerInfo.Current.FileName = model.Name + ".model.xml";
        }

        [PelneLia.Data.Rule("Insert")]
        public void InsertImplementation(ModelsModel instance)
        {
            PreventDefault();

            throw new Exception("'Models' Insert is not implemented");
        }
    }
}
