using System;
using System.Collections.Generic;

namespace PelneLia.Data
{
    /// <summary>
    /// A named value of a data field: the old value, the new value and whether the request
    /// modified it. Value is the new value when modified, else the old one.
    /// </summary>
    public class FieldValue
    {
        public FieldValue()
        {
        }

        public FieldValue(string name)
        {
            Name = name;
        }

        public FieldValue(string name, object value)
        {
            Name = name;
            OldValue = value;
            NewValue = value;
        }

        public FieldValue(string name, object oldValue, object newValue)
        {
            Name = name;
            OldValue = oldValue;
            NewValue = newValue;
            Modified = true;
        }

        public string Name { get; set; }

        public object OldValue { get; set; }

        public object NewValue { get; set; }

        public bool Modified { get; set; }

        public object Value
        {
            get
            {
                return Modified ? NewValue : OldValue;
            }
            set
            {
                NewValue = value;
                Modified = true;
            }
        }
    }

    /// <summary>
    /// Marks a business rules method as the code of the rule with the given id.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class RuleAttribute : Attribute
    {
        public RuleAttribute(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }
    }

    /// <summary>
    /// The base of the studio's models: the field values that a request gave, by field name.
    /// </summary>
    public class BusinessObjectModel
    {
        private SortedDictionary<string, FieldValue> _values = new SortedDictionary<string, FieldValue>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Records the value that the request gave for a field of this model.
        /// </summary>
        public void AssignFieldValue(FieldValue value)
        {
            _values[value.Name] = value;
        }

        /// <summary>
        /// The field value that the request gave, or the property's current value as an
        /// unmodified field value.
        /// </summary>
        public FieldValue GetFieldValue(string name)
        {
            FieldValue v;
            if (_values.TryGetValue(name, out v))
                return v;
            var p = GetType().GetProperty(name);
            return new FieldValue(name, p == null ? null : p.GetValue(this, null));
        }
    }
}
