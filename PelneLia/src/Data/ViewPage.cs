using System;
using System.Collections.Generic;
using System.Linq;

namespace PelneLia.Data {
    public class PageRequest {

        public PageRequest() {
        }

        public PageRequest(int pageIndex, int pageSize, string sortExpression, string[] filter) {
            PageIndex = pageIndex;
            PageSize = pageSize;
            SortExpression = sortExpression;
            Filter = filter;
        }

        public string Controller { get; set; }

        public string View { get; set; }

        public int PageIndex { get; set; }

        /// <summary>
        /// Zero or less: all rows.
        /// </summary>
        public int PageSize { get; set; }

        /// <summary>
        /// "Field [asc|desc], ..."
        /// </summary>
        public string SortExpression { get; set; }

        /// <summary>
        /// Each "Field:value" (or "Field:=value"): equal to the value, or like it when it holds %.
        /// </summary>
        public string[] Filter { get; set; }

        public bool RequiresRowCount { get; set; }

        public bool RequiresMetaData { get; set; }

        public bool DoesNotRequireAggregates { get; set; }

        public string LastCommandName { get; set; }

        public string LastCommandArgument { get; set; }

        /// <summary>
        /// Primary key values; the page is the one holding that row.
        /// </summary>
        public object[] SyncKey { get; set; }
    }

    public class DataField {

        public string Name { get; set; }

        public bool IsPrimaryKey { get; set; }
    }

    public class ViewPage {

        public ViewPage() {
            Fields = new List<DataField>();
            Rows = new List<object[]>();
            Errors = new List<string>();
            TotalRowCount = -1;
        }

        public string Controller { get; set; }

        public List<DataField> Fields { get; set; }

        /// <summary>
        /// One array of values per row in the order of Fields.
        /// </summary>
        public List<object[]> Rows { get; set; }

        /// <summary>
        /// The count of the filtered rows when the request asks for it, else -1.
        /// </summary>
        public int TotalRowCount { get; set; }

        public int PageIndex { get; set; }

        public List<string> Errors { get; set; }
    }

    public class DistinctValueRequest {

        public string FieldName { get; set; }

        public string[] Filter { get; set; }

        /// <summary>
        /// Zero or less: all values.
        /// </summary>
        public int MaximumValueCount { get; set; }
    }

    public class ActionArgs {

        public string Controller { get; set; }

        public string View { get; set; }

        public string CommandName { get; set; }

        public string CommandArgument { get; set; }

        public FieldValue[] Values { get; set; }

        /// <summary>
        /// The value named so (in any case), or null.
        /// </summary>
        public FieldValue this[string name] {
            get { return Values == null ? null : Values.FirstOrDefault(v => String.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }
    }

    public class ActionResult {

        public ActionResult() {
            Errors = new List<string>();
            Values = new List<FieldValue>();
        }

        public List<string> Errors { get; set; }

        /// <summary>
        /// The values that the rules changed with UpdateFieldValue.
        /// </summary>
        public List<FieldValue> Values { get; set; }

        /// <summary>
        /// What the rules set as RESTfulResult, else their ResultSetObject.
        /// </summary>
        public object RESTfulResult { get; set; }

        /// <summary>
        /// True when a rule called PreventDefault.
        /// </summary>
        public bool Canceled { get; set; }
    }

    public class ExecuteViewPageArgs {

        public ActionArgs Args { get; set; }

        public int PageSize { get; set; }

        public bool Metadata { get; set; }

        public bool Aggregates { get; set; }

        public bool RowCount { get; set; }
    }
}
