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
        /// A model that the rules fill in code: each field set here counts as modified.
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

        private string _type;

        public string Type
        {
            get { return _type; }
            set { _type = value; Changed("Type", value); }
        }

        private string _snippet;

        public string Snippet
        {
            get { return _snippet; }
            set { _snippet = value; Changed("Snippet", value); }
        }

        private string _template;

        public string Template
        {
            get { return _template; }
            set { _template = value; Changed("Template", value); }
        }

        private string _url;

        public string Url
        {
            get { return _url; }
            set { _url = value; Changed("Url", value); }
        }

        private string _controller;

        public string Controller
        {
            get { return _controller; }
            set { _controller = value; Changed("Controller", value); }
        }

        private string _title;

        public string Title
        {
            get { return _title; }
            set { _title = value; Changed("Title", value); }
        }

        private string _description;

        public string Description
        {
            get { return _description; }
            set { _description = value; Changed("Description", value); }
        }

        private string _about;

        public string About
        {
            get { return _about; }
            set { _about = value; Changed("About", value); }
        }

        private string _roles;

        public string Roles
        {
            get { return _roles; }
            set { _roles = value; Changed("Roles", value); }
        }

        private string _generate;

        public string Generate
        {
            get { return _generate; }
            set { _generate = value; Changed("Generate", value); }
        }

        private string _view;

        public string View
        {
            get { return _view; }
            set { _view = value; Changed("View", value); }
        }

        private string _dataViewId;

        public string DataViewId
        {
            get { return _dataViewId; }
            set { _dataViewId = value; Changed("DataViewId", value); }
        }

        private string _startCommand;

        public string StartCommand
        {
            get { return _startCommand; }
            set { _startCommand = value; Changed("StartCommand", value); }
        }

        private string _startArgument;

        public string StartArgument
        {
            get { return _startArgument; }
            set { _startArgument = value; Changed("StartArgument", value); }
        }

        private string _showActionButtons;

        public string ShowActionButtons
        {
            get { return _showActionButtons; }
            set { _showActionButtons = value; Changed("ShowActionButtons", value); }
        }

        private int? _pageSize;

        public int? PageSize
        {
            get { return _pageSize; }
            set { _pageSize = value; Changed("PageSize", value); }
        }

        private bool? _multiSelect;

        public bool? MultiSelect
        {
            get { return _multiSelect; }
            set { _multiSelect = value; Changed("MultiSelect", value); }
        }

        private string _icon;

        public string Icon
        {
            get { return _icon; }
            set { _icon = value; Changed("Icon", value); }
        }

        private string _layout;

        public string Layout
        {
            get { return _layout; }
            set { _layout = value; Changed("Layout", value); }
        }

        private string _customCssClass;

        public string CustomCssClass
        {
            get { return _customCssClass; }
            set { _customCssClass = value; Changed("CustomCssClass", value); }
        }

        private bool? _offline;

        public bool? Offline
        {
            get { return _offline; }
            set { _offline = value; Changed("Offline", value); }
        }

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
