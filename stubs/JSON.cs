// stand-in for the host platform: Kingdee.BOS.JSON
using System.Collections.Generic;

namespace Kingdee.BOS.JSON
{
    /// <summary>A JSON object: values by name.</summary>
    public class JSONObject : Dictionary<string, object>
    {
        /// <summary>Sets the value of a name, replacing any value it had.</summary>
        public void Put(string key, object value)
        {
            this[key] = value;
        }

        /// <summary>The value of a name as text; null when the name is missing or its value is null.</summary>
        public string GetString(string key)
        {
            object value;
            if (!TryGetValue(key, out value) || value == null) return null;
            return value.ToString();
        }

        /// <summary>The value of a name as a flag; false when the name is missing or its value is null.</summary>
        public bool GetBool(string key)
        {
            object value;
            if (!TryGetValue(key, out value) || value == null) return false;
            if (value is bool flag) return flag;
            bool parsed;
            if (bool.TryParse(value.ToString(), out parsed)) return parsed;
            decimal number;
            return decimal.TryParse(value.ToString(), out number) && number != 0;
        }
    }

    /// <summary>A JSON array: values in order.</summary>
    public class JSONArray : List<object>
    {
    }
}
