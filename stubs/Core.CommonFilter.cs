// stand-in for the host platform: Kingdee.BOS.Core.CommonFilter
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;

namespace Kingdee.BOS.Core.CommonFilter
{
    /// <summary>An entity chosen in a filter, by key.</summary>
    public class FilterEntity
    {
        public FilterEntity(string key)
        {
            Key = key;
        }

        public string Key { get; set; }
    }

    /// <summary>Helpers for filter schemes.</summary>
    public static class FilterSchemeUtil
    {
        /// <summary>
        /// The filter schemes a view offers, from the schemes of its filter model. The stand-in
        /// offers every given scheme, in the given order.
        /// </summary>
        public static List<T> GetSchemeList<T>(IDynamicFormView view, IEnumerable<T> schemes, object schemeEntity, bool onlyShared)
        {
            return schemes == null ? new List<T>() : schemes.ToList();
        }
    }
}
