// stand-in for the host platform: Kingdee.BOS.Util
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm.DataEntity;
using Newtonsoft.Json;

namespace Kingdee.BOS.Util
{
    public enum DatabaseType { MsSqlServer, Oracle, Oracle9, Oracle10, PostgreSQL, MySql, DM, Kingbase }

    /// <summary>Marks a plug-in class the host may reload without a restart. Only a marker in the stand-in.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class HotUpdateAttribute : Attribute { }

    public static class StringUtils
    {
        public static bool EqualsIgnoreCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The part of <paramref name="value"/> from <paramref name="start"/>, at most <paramref name="length"/>
        /// characters; <paramref name="defaultValue"/> when the text is null or shorter than the start.
        /// </summary>
        public static string SubStr(string value, int start, int length, string defaultValue)
        {
            if (value == null || start < 0 || start >= value.Length || length < 0) return defaultValue;
            return value.Substring(start, Math.Min(length, value.Length - start));
        }

        /// <summary>Joins two filter clauses with an operator (AND / OR); a blank clause is left out.</summary>
        public static string JoinFilterString(string filter, string otherFilter, string joinOperator)
        {
            bool noFirst = string.IsNullOrWhiteSpace(filter);
            bool noSecond = string.IsNullOrWhiteSpace(otherFilter);
            if (noFirst && noSecond) return string.Empty;
            if (noFirst) return otherFilter.Trim();
            if (noSecond) return filter.Trim();
            if (string.IsNullOrWhiteSpace(joinOperator)) joinOperator = "AND";
            return string.Format("({0}) {1} ({2})", filter.Trim(), joinOperator.Trim(), otherFilter.Trim());
        }

        /// <summary>
        /// The SELECT over a list parameter (a <c>KDDbType.Udt</c> <c>SqlParam</c> named <paramref name="paramName"/>)
        /// that yields one row per value, aliased b with the value in column FID.
        /// </summary>
        public static string GetSqlWithCardinality(int count, string paramName, int valueType, bool distinct)
        {
            return Kingdee.BOS.Host.HostDatabase.GetSqlWithCardinality(count, paramName, valueType, distinct);
        }

        /// <summary>True when the text is Base64 (whitespace between the characters allowed).</summary>
        public static bool IsBase64Formatted(this string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string compact = new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (compact.Length % 4 != 0) return false;
            byte[] buffer = new byte[compact.Length];
            int written;
            return System.Convert.TryFromBase64String(compact, buffer, out written);
        }
    }

    public static class ObjectUtils
    {
        /// <summary>The text of a value; an empty string for null or DBNull.</summary>
        public static string Object2String(object value)
        {
            if (value == null || value is DBNull) return string.Empty;
            return value.ToString();
        }

        /// <summary>The text of a value; an empty string for null or DBNull.</summary>
        public static string GetString(object value)
        {
            return Object2String(value);
        }

        public static int Object2Int(object value, int defaultValue = 0)
        {
            if (value == null || value is DBNull) return defaultValue;
            try
            {
                return System.Convert.ToInt32(value);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return defaultValue;
            }
        }

        public static long Object2Int64(object value, long defaultValue = 0)
        {
            if (value == null || value is DBNull) return defaultValue;
            try
            {
                return System.Convert.ToInt64(value);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return defaultValue;
            }
        }

        /// <summary>True for null, DBNull, and a value whose text is empty or white space.</summary>
        public static bool IsNullOrEmptyOrWhiteSpace(object value)
        {
            if (value == null || value is DBNull) return true;
            return string.IsNullOrWhiteSpace(value.ToString());
        }
    }

    public static class ListUtils
    {
        public static bool IsEmpty<T>(IEnumerable<T> items)
        {
            return items == null || !items.Any();
        }
    }

    /// <summary>JSON of host objects, through Newtonsoft.Json; a data object is written as its values by name.</summary>
    public static class KDObjectConverter
    {
        public static string SerializeObject(object value)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            settings.Converters.Add(new DynamicObjectJsonConverter());
            return JsonConvert.SerializeObject(value, settings);
        }

        private class DynamicObjectJsonConverter : JsonConverter
        {
            private readonly HashSet<DynamicObject> _writing = new HashSet<DynamicObject>();

            public override bool CanRead
            {
                get { return false; }
            }

            public override bool CanConvert(Type objectType)
            {
                return typeof(DynamicObject).IsAssignableFrom(objectType);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException("stand-in: data objects are written to JSON only");
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                DynamicObject obj = (DynamicObject)value;
                _writing.Add(obj);
                try
                {
                    List<string> names = obj.DynamicObjectType.Properties.Select(p => p.Name).ToList();
                    foreach (string name in obj.GetNames())
                    {
                        if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) names.Add(name);
                    }
                    writer.WriteStartObject();
                    foreach (string name in names)
                    {
                        writer.WritePropertyName(name);
                        object item = obj[name];
                        // An object met again inside itself (a reference back up the tree) is written as null.
                        if (item is DynamicObject inner && _writing.Contains(inner))
                        {
                            writer.WriteNull();
                        }
                        else
                        {
                            serializer.Serialize(writer, item);
                        }
                    }
                    writer.WriteEndObject();
                }
                finally
                {
                    _writing.Remove(obj);
                }
            }
        }
    }

    public static class XmlUtils
    {
        /// <summary>Loads XML text with no DTD processing and no external resolution.</summary>
        public static XmlDocument LoadSecureXmlDocByStr(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            using (StringReader text = new StringReader(xml ?? string.Empty))
            using (XmlReader reader = XmlReader.Create(text, settings))
            {
                doc.Load(reader);
            }
            return doc;
        }

        /// <summary>The XML text indented, one element a line; text that is not XML is returned unchanged.</summary>
        public static string ToFormattedXmlString(this string xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) return xml;
            XmlDocument doc;
            try
            {
                doc = LoadSecureXmlDocByStr(xml);
            }
            catch (XmlException)
            {
                return xml;
            }
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "  ";
            settings.Encoding = new UTF8Encoding(false);
            settings.OmitXmlDeclaration = !(doc.FirstChild is XmlDeclaration);
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    doc.Save(writer);
                }
                return settings.Encoding.GetString(stream.ToArray());
            }
        }
    }

    public static class ViewUtils
    {
        /// <summary>Shows the progress form over a view; the callback runs when it closes.</summary>
        public static void ShowProcessForm(IDynamicFormView view, Action<FormResult> callback, bool allowCancel, string caption)
        {
            view.ShowProcessForm(callback, allowCancel, caption);
        }

        /// <summary>Shows the progress form over a view with the given show type; the callback runs when it closes.</summary>
        public static void ShowProcessFormDefault(IDynamicFormView view, Action<FormResult> callback, ShowType showType, string caption, bool allowCancel)
        {
            view.ShowProcessForm(callback, allowCancel, caption);
        }
    }
}
