// stand-in for the host platform: the list-filter track service (a page-less list of a form's bills filtered by a filter scheme), the list filter model, and the list operations FilterTrackDown / FilterTrackUp
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.ListFilter;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Host;
using Kingdee.BOS.Model.ListFilter;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.Model.ListFilter
{
    /// <summary>
    /// The filter model of a form's list: its filter schemes (T_BAS_FILTERSCHEME: the user's own and the
    /// shared ones, FUSERID 0) and the scheme in use (the default one, else the first).
    /// </summary>
    public class ListFilterModel : IListFilterModelService, IFormattable
    {
        public ListFilterModel()
        {
        }

        public ListFilterModel(string formId, long userId)
        {
            FormId = formId;
            UserId = userId;
            SchemeEntity.SchemeID = Rows("FID", null).Select(r => (string)r["FID"]).FirstOrDefault();
        }

        public string FormId { get; set; }
        public long UserId { get; set; }
        public FilterSchemeEntity SchemeEntity { get; } = new FilterSchemeEntity();

        public List<FilterScheme> GetSchemeList()
        {
            return Rows("FID, FNAME", null).Select(r => new FilterScheme { Id = (string)r["FID"], SchemeDisplayName = (string)r["FNAME"] }).ToList();
        }

        /// <summary>The filter SQL of one of the schemes (on the form's field keys); null when it has none.</summary>
        public string GetFilterSql(string schemeId)
        {
            return Rows("FFILTERSQL", schemeId).Select(r => (string)r["FFILTERSQL"]).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
        }

        private List<Dictionary<string, object>> Rows(string columns, string schemeId)
        {
            return HostDatabase.Query("SELECT " + columns + " FROM T_BAS_FILTERSCHEME WHERE FFORMID = @form AND COALESCE(FUSERID, 0) IN (0, @user)"
                + (schemeId == null ? string.Empty : " AND FID = @scheme") + " ORDER BY FISDEFAULT DESC, FID", new[]
            {
                new SqlParam("@form", KDDbType.String, FormId),
                new SqlParam("@user", KDDbType.Int64, UserId),
                new SqlParam("@scheme", KDDbType.String, schemeId)
            });
        }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            return "filter schemes of " + FormId + " (in use: " + SchemeEntity.SchemeID + ")";
        }
    }
}

namespace Kingdee.BOS.Model.List
{
    /// <summary>The model service of the list-filter track service (it keeps its rows itself).</summary>
    public class ListFilterTrackModelService : IDynamicFormModelService
    {
    }

    /// <summary>
    /// The list-filter track service: the list of a form's bills without a page of its own. Its rows are the
    /// bills the filter scheme selects, one per row of the entries the scheme's SQL names, with the head key
    /// and, per such entry, "{entry key}_{entry key column}"; those entries and the head are the filter's
    /// selected entities.
    /// </summary>
    public class ListFilterTrackWebService : HostListView, IListFilterTrackWebService, IFormattable
    {
        private string _schemeId;
        private List<DynamicObject> _rows = new List<DynamicObject>();

        public ListFilterTrackWebService(HostListView list)
            : base(list.Info, new ListOpenParameter(list.FormId, Guid.NewGuid().ToString()) { Context = list.Context, FormMetaData = list.Info.Metadata }, list.Context, list)
        {
        }

        public IResourceServiceProvider Provider { get; private set; }

        public void Initialize(ListOpenParameter parameter, IResourceServiceProvider provider)
        {
            _schemeId = parameter.GetCustomParameter("filterschemeid") as string;
            Provider = provider;
        }

        public void LoadData()
        {
            string filter = new ListFilterModel(FormId, Context.UserId).GetFilterSql(_schemeId);
            List<Entity> entries = BusinessInfo.Entrys.Where(e => e is EntryEntity && !(e is SubEntryEntity)
                && filter != null && (Names(e.Key, filter) || e.Fields.Any(f => Names(f.Key, filter)))).ToList();
            HostModel.FilterParameter.SelectedEntities = new[] { new FilterEntity("FBillHead") }.Concat(entries.Select(e => new FilterEntity(e.Key))).ToList();
            List<string> keys = entries.Select(e => e.Key + "_" + e.EntryPkFieldName).ToList();
            _rows = HostOrm.Query(BusinessInfo, keys.Count == 0 ? new[] { BusinessInfo.GetForm().PkFieldName } : keys, filter).ToList();
        }

        private static bool Names(string key, string sql)
        {
            return Regex.IsMatch(sql, @"(?<![\w.])" + Regex.Escape(key) + @"(?!\w)", RegexOptions.IgnoreCase);
        }

        public void FilterSchemeChanged(string filterPanelKey, string schemeId)
        {
            _schemeId = schemeId;
            LoadData();
        }

        public int GetBillCount()
        {
            string pk = BusinessInfo.GetForm().PkFieldName;
            return _rows.Select(r => Convert.ToString(r[pk], CultureInfo.InvariantCulture)).Distinct().Count();
        }

        public Dictionary<string, object> GetEntryData(string entryKey, int startRow, int rowCount, object options)
        {
            DynamicObjectCollection rows = new DynamicObjectCollection();
            foreach (DynamicObject row in _rows.Skip(startRow).Take(rowCount)) rows.Add(row);
            return new Dictionary<string, object> { { "rows", rows }, { "count", _rows.Count } };
        }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            return "track list of " + FormId + " (scheme " + _schemeId + ")";
        }
    }
}

namespace Kingdee.BOS.Host
{
    /// <summary>
    /// The list operations FilterTrackDown / FilterTrackUp of a business form's list: the list puts its filter
    /// model, the operation, a track service over its form and its session manager (its page id) into its
    /// session and opens the tracker (<see cref="TrackerFormId"/>) as its child.
    /// </summary>
    public static class ListFilterTrackOperations
    {
        public const string TrackerFormId = "BF_FilterLookUpTracker";

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register()
        {
            FormRuntime.OperationServices["FilterTrackDown"] = (view, ids) => Track(view, "FilterTrackDown");
            FormRuntime.OperationServices["FilterTrackUp"] = (view, ids) => Track(view, "FilterTrackUp");
        }

        private static FormOperationResult Track(HostView view, string operation)
        {
            HostListView list = view as HostListView;
            if (list == null) throw new InvalidOperationException(operation + " is an operation of a list");
            list.Session["FTrack_FilterModel"] = new ListFilterModel(list.FormId, list.Context.UserId);
            list.Session["FTrack_OperationNumber"] = operation;
            list.Session["FTrack_FilterService"] = new Model.List.ListFilterTrackWebService(list);
            list.Session["FTrack_SessionMgr"] = list.PageId;
            list.ShowForm(new DynamicFormShowParameter { FormId = TrackerFormId, ParentPageId = list.PageId });
            return new FormOperationResult();
        }
    }
}
