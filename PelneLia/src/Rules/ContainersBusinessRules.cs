/*
 * Serves the containers of one application page as a read-only resource. GetData fills the result
 * set from AllContainers, and the Delete, Update and Insert rules only call PreventDefault.
 * AllContainers walks the page's container elements in the application XML. For each container it
 * records the id and flow, and whether any control or data view on the same page names that
 * container.
 */
using System;
using System.Collections.Generic;
using System.Data;
using PelneLia.Data;
using PelneLia.Models;

namespace PelneLia.Rules
{
    public class ContainersBusinessRules : SharedBusinessRules
    {
        [PelneLia.Data.Rule("Delete")]
        public void DeleteImplementation(ContainersModel instance)
        {
            // The only step is PreventDefault, so this rule performs no delete work of its own.
            PreventDefault();
        }

        [PelneLia.Data.Rule("GetData")]
        public void GetDataImplementation(ControllersModel instance)
        {
            ResultSetArray = AllContainers();
        }

        public static List<ContainersModel> AllContainers()
        {
            List<ContainersModel> containers = new List<ContainersModel>();

            FieldValue[] pageIdentifier = PelneLia.Services.Rest.RESTfulResource.Current.LookupNavigationIdentifier("Pages");

            FieldValue[] containerIdentifier = PelneLia.Services.Rest.RESTfulResource.Current.LookupNavigationIdentifier("Containers");
            // The path is limited to the page named by the first value of the Pages identifier.
            // The navigator also gets the filter [@id='{0}'] together with the Containers
            // identifier.
            string baseXPath = String.Format(@"/a:application/a:pages/a:page[@name='{0}']/a:containers/a:container", pageIdentifier[0].Value);
            PageNavigator nav = new PageNavigator(baseXPath, containerIdentifier, "[@id='{0}']");
            while (nav.MoveNext())
            {
                string id = nav.GetAttribute("id");
                // Each Select, MoveNext and EndSelect triple is only an existence test: the first
                // match sets the flag. EndSelect closes the selection before GetAttribute("flow")
                // reads the container below.
                nav.Select("ancestor::a:page/a:controls/a:control[@container='{0}']", id); bool hasControls = nav.MoveNext(); nav.EndSelect();
                nav.Select("ancestor::a:page/a:dataViews/a:dataView[@container='{0}']", id); bool hasDataViews = nav.MoveNext(); nav.EndSelect();
                ContainersModel container = new ContainersModel()
                {
                    Id = id,
                    Flow = nav.GetAttribute("flow"),
                    HasControls = hasControls,
                    HasDataViews = hasDataViews,
                };
                containers.Add(container);
            }
            return containers;
        }

        [PelneLia.Data.Rule("Update")]
        public void UpdateImplementation(ContainersModel instance)
        {
            PreventDefault();
        }

        [PelneLia.Data.Rule("Insert")]
        public void InsertImplementation(ContainersModel instance)
        {
            PreventDefault();
        }
    }
}
