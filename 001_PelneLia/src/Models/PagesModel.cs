using PelneLia.Data;
using PelneLia.Rules;

namespace PelneLia.Models
{
    /// <summary>
    /// The model of a page of the application.
    /// </summary>
    public class PagesModel : BusinessObjectModel
    {
        private bool _recordChanges;

        public PagesModel()
        {
        }

        /// <summary>
        /// A model that the rules fill in code (CreatePage): Title and Roles set here count as modified.
        /// </summary>
        public PagesModel(PagesBusinessRules rules)
        {
            _recordChanges = true;
        }

        public string Name { get; set; }

        public string UserPath { get; set; }

        public string Style { get; set; }

        public string CustomStyle { get; set; }

        public int? Index { get; set; }

        public bool? Kiosk { get; set; }

        public bool? HasContainers { get; set; }

        public bool? HasDataViews { get; set; }

        public bool? HasControls { get; set; }

        public bool? HasChildren { get; set; }

        public string Parent { get; set; }

        public string Text { get; set; }

        public string Path { get; set; }

        public string ViewType { get; set; }

        public string Type { get; set; }

        public string Snippet { get; set; }

        public string Template { get; set; }

        public string Url { get; set; }

        public string Controller { get; set; }

        private string _title;

        public string Title
        {
            get { return _title; }
            set { _title = value; Changed("Title", value); }
        }

        public string Description { get; set; }

        public string About { get; set; }

        private string _roles;

        public string Roles
        {
            get { return _roles; }
            set { _roles = value; Changed("Roles", value); }
        }

        public string Generate { get; set; }

        public string View { get; set; }

        public string DataViewId { get; set; }

        public string StartCommand { get; set; }

        public string StartArgument { get; set; }

        public string ShowActionButtons { get; set; }

        public int? PageSize { get; set; }

        public bool? MultiSelect { get; set; }

        public string Icon { get; set; }

        public string Layout { get; set; }

        public string CustomCssClass { get; set; }

        public bool? Offline { get; set; }

        public FieldValue this[PagesDataField field]
        {
            get
            {
                return GetFieldValue(field.ToString());
            }
        }

        private void Changed(string name, object value)
        {
            if (_recordChanges)
                AssignFieldValue(new FieldValue(name, null, value));
        }
    }
}
