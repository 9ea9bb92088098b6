/*
 * Keeps a page's properties in a dictionary keyed by property name, and each setter also reports
 * the new value to the base model as a field value. Getters read that dictionary and fall back to
 * the type's default when nothing was set. The indexer turns a PagesDataField member into its name
 * and asks the base model for that field, so each enum member must be spelled exactly as the
 * property it stands for.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PelneLia.Data;
using PelneLia.Rules;

namespace PelneLia.Models
{
    /// <summary>
    /// The model of a page of the application.
    /// </summary>
    public class PagesModel : BusinessObjectModel
    {
        /// <summary>
        /// Keys are the calling property's own name; a property that was never assigned has no
        /// entry here.
        /// </summary>
        private SortedDictionary<string, object> _properties = new SortedDictionary<string, object>();

        public PagesModel()
        {
        }

        /// <summary>
        /// A model that the rules fill in code (CreatePage).
        /// </summary>
        public PagesModel(PagesBusinessRules rules)
        {
        }

        /// <summary>
        /// The accessors pass no name, so CallerMemberName supplies the property's name: reading
        /// Name looks up the key "Name", and assigning it stores under "Name".
        /// </summary>
        public string Name { get { return Get<string>(); } set { Set(value); } }

        public string UserPath { get { return Get<string>(); } set { Set(value); } }

        public string Style { get { return Get<string>(); } set { Set(value); } }

        public string CustomStyle { get { return Get<string>(); } set { Set(value); } }

        /// <summary>
        /// Value types are nullable, so an unset Index or PageSize reads as null rather than 0.
        /// </summary>
        public int? Index { get { return Get<int?>(); } set { Set(value); } }

        public bool? Kiosk { get { return Get<bool?>(); } set { Set(value); } }

        public bool? HasContainers { get { return Get<bool?>(); } set { Set(value); } }

        public bool? HasDataViews { get { return Get<bool?>(); } set { Set(value); } }

        public bool? HasControls { get { return Get<bool?>(); } set { Set(value); } }

        public bool? HasChildren { get { return Get<bool?>(); } set { Set(value); } }

        public string Parent { get { return Get<string>(); } set { Set(value); } }

        public string Text { get { return Get<string>(); } set { Set(value); } }

        public string Path { get { return Get<string>(); } set { Set(value); } }

        public string ViewType { get { return Get<string>(); } set { Set(value); } }

        public string Type { get { return Get<string>(); } set { Set(value); } }

        public string Snippet { get { return Get<string>(); } set { Set(value); } }

        public string Template { get { return Get<string>(); } set { Set(value); } }

        public string Url { get { return Get<string>(); } set { Set(value); } }

        public string Controller { get { return Get<string>(); } set { Set(value); } }

        public string Title { get { return Get<string>(); } set { Set(value); } }

        public string Description { get { return Get<string>(); } set { Set(value); } }

        public string About { get { return Get<string>(); } set { Set(value); } }

        public string Roles { get { return Get<string>(); } set { Set(value); } }

        public string Generate { get { return Get<string>(); } set { Set(value); } }

        public string View { get { return Get<string>(); } set { Set(value); } }

        public string DataViewId { get { return Get<string>(); } set { Set(value); } }

        public string StartCommand { get { return Get<string>(); } set { Set(value); } }

        public string StartArgument { get { return Get<string>(); } set { Set(value); } }

        public string ShowActionButtons { get { return Get<string>(); } set { Set(value); } }

        public int? PageSize { get { return Get<int?>(); } set { Set(value); } }

        public bool? MultiSelect { get { return Get<bool?>(); } set { Set(value); } }

        public string Icon { get { return Get<string>(); } set { Set(value); } }

        public string Layout { get { return Get<string>(); } set { Set(value); } }

        public string CustomCssClass { get { return Get<string>(); } set { Set(value); } }

        public bool? Offline { get { return Get<bool?>(); } set { Set(value); } }

        /// <summary>
        /// Reads the base model's field value, which is separate from the dictionary that the
        /// property getters use.
        /// </summary>
        public FieldValue this[PagesDataField field]
        {
            get
            {
                // PagesDataField.Title.ToString() gives "Title", the same name that Set passed to
                // AssignFieldValue when Title was assigned.
                return GetFieldValue(field.ToString());
            }
        }

        private T Get<T>([CallerMemberName] string name = null)
        {
            object value;
            // The cast holds because the key is written only by the property of that name, whose
            // type is T; a missing key gives default(T), which is null for every type used here.
            return _properties.TryGetValue(name, out value) ? (T)value : default(T);
        }

        /// <summary>
        /// A property set on the model marks its field modified: the rules set properties in code
        /// (CreatePage, DropNodes) and persist the modified ones. The engine then gives each field
        /// the value of the request.
        /// </summary>
        private void Set(object value, [CallerMemberName] string name = null)
        {
            // Overwrites any earlier entry, so assigning a property twice keeps only the last
            // value.
            _properties[name] = value;
            // The FieldValue gets null as its old value and the value just stored as its new one.
            AssignFieldValue(new FieldValue(name, null, value));
        }
    }
}
