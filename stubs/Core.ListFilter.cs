// stand-in for the host platform: Kingdee.BOS.Core.ListFilter
using System.Collections.Generic;
using Kingdee.BOS.Core.List;

namespace Kingdee.BOS.Core.ListFilter
{
    /// <summary>A saved filter scheme of a list.</summary>
    public class FilterScheme
    {
        public string Id { get; set; }
        public string SchemeDisplayName { get; set; }
    }

    /// <summary>The filter scheme a list's filter currently uses.</summary>
    public class FilterSchemeEntity
    {
        public string SchemeID { get; set; }
    }

    /// <summary>The filter model of a list: its schemes and the one in use.</summary>
    public interface IListFilterModelService
    {
        FilterSchemeEntity SchemeEntity { get; }
        /// <summary>The schemes of the current page (the user's own, shared and preset ones).</summary>
        List<FilterScheme> GetSchemeList();
    }

    /// <summary>A list that runs without a page of its own (for filter tracking): it is set up with a
    /// list open parameter and the services to use, then loads and reads its rows.</summary>
    public interface IListFilterTrackWebService : IListView
    {
        void Initialize(ListOpenParameter parameter, IResourceServiceProvider provider);
        void LoadData();
        /// <summary>The user chose another filter scheme in the given filter panel; the list reloads with it.</summary>
        void FilterSchemeChanged(string filterPanelKey, string schemeId);
        /// <summary>The number of bills the list's filter selects.</summary>
        int GetBillCount();
        /// <summary>A page of the list's rows: <c>"rows"</c> holds a <c>DynamicObjectCollection</c>.</summary>
        Dictionary<string, object> GetEntryData(string entryKey, int startRow, int rowCount, object options);
    }
}
