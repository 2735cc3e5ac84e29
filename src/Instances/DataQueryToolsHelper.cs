/*
 * Gathers diagnostic data for business flow instances: row and node counts across the live,
 * history and backup instance tables, a trimmed JSON view of one bill, and stored monitor records,
 * plus text helpers. GetInstanceStatInfo drives the two private counters, each of which adds one
 * integer key to a shared JSONObject. LoadBillData and GetDataMonitorById both pass their JSON to
 * FormatJSON for indented output. Compress and Decompress are a gzip-plus-Base64 pair that both
 * use the platform default encoding, so text compressed by one must be read back by the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Newtonsoft.Json;
using Convert = System.Convert;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Instances
{
    internal class DataQueryToolsHelper
    {
        /// <summary>
        /// Runs fifteen count queries, each a separate database round trip. Keys that share a table
        /// count different things: FInstanceNodeCount counts distinct nodes, while
        /// FInstanceEntryCount counts raw rows of the same table.
        /// </summary>
        public static JSONObject GetInstanceStatInfo(Context ctx)
        {
            JSONObject statInfo = new JSONObject();
            GetTableRowCount(ctx, statInfo, "T_BF_INSTANCE", "FInstanceCount");
            GetNodeCount(ctx, statInfo, "T_BF_INSTANCEENTRY", "FInstanceNodeCount");
            GetTableRowCount(ctx, statInfo, "T_BF_INSTANCEENTRY", "FInstanceEntryCount");
            GetTableRowCount(ctx, statInfo, "T_BF_INSTANCEAMOUNT", "FInstanceAmountCount");
            GetTableRowCount(ctx, statInfo, "T_BF_INSTANCESNAP", "FInstanceSnapCount");
            GetTableRowCount(ctx, statInfo, "T_BF_INSTANCEHIS", "FInstanceHisCount");
            GetNodeCount(ctx, statInfo, "T_BF_INSTANCEENTRYHIS", "FInstanceNodeHisCount");
            GetTableRowCount(ctx, statInfo, "T_BF_INSTANCEENTRYHIS", "FInstanceEntryHisCount");
            GetTableRowCount(ctx, statInfo, "T_BF_INSTANCEAMOUNTHIS", "FInstanceAmountHisCount");
            GetTableRowCount(ctx, statInfo, "T_BF_INSTANCESNAPHIS", "FInstanceSnapHisCount");
            GetTableRowCount(ctx, statInfo, "T_BF_INSTBACKUP", "FInstanceBackCount");
            GetNodeCount(ctx, statInfo, "T_BF_INSTENTRYBACKUP", "FInstanceNodeBackCount");
            GetTableRowCount(ctx, statInfo, "T_BF_INSTENTRYBACKUP", "FInstanceEntryBackCount");
            GetTableRowCount(ctx, statInfo, "T_BF_INSTAMOUNTBACKUP", "FInstanceAmountBackCount");
            GetTableRowCount(ctx, statInfo, "T_BF_SNAPBACKUP", "FInstanceSnapBackCount");
            return statInfo;
        }

        private static void GetTableRowCount(Context ctx, JSONObject info, string tableName, string key)
        {
            // The table name is spliced into the SQL text, so it must be a literal table name as
            // supplied by GetInstanceStatInfo. 0 is passed as the default value for ExecuteScalar.
            string sql = "select count(1) from {0}";
            int count = DBServiceHelper.ExecuteScalar<int>(ctx, string.Format(sql, tableName), 0);
            info.Add(key, count);
        }

        /// <summary>
        /// A node is a distinct pair of instance id and target table. For example, three entry rows
        /// of one instance that point at two target tables count as two nodes.
        /// </summary>
        private static void GetNodeCount(Context ctx, JSONObject info, string tableName, string key)
        {
            string sql = "select count(1) from (select distinct finstanceid,fttablename from {0}) x";
            // Only the live entry table, compared case-insensitively, keeps the FTTABLENAME query.
            // Any other table, such as the history or backup tables, uses the FTTABLEID column
            // instead.
            if (!StringUtils.EqualsIgnoreCase(tableName, "T_BF_INSTANCEENTRY"))
            {
                sql = "select count(1) from (select distinct finstanceid,fttableid from {0}) x";
            }
            int count = DBServiceHelper.ExecuteScalar<int>(ctx, string.Format(sql, tableName), 0);
            info.Add(key, count);
        }

        /// <summary>
        /// Returns Base64 text of the gzip stream of the string's bytes in the platform default
        /// encoding.
        /// </summary>
        public static string Compress(string str)
        {
            var base64Str = Convert.ToBase64String(Encoding.Default.GetBytes(str));
            var fromBase64Str = Convert.FromBase64String(base64Str);
            byte[] compressStrByteArray = null;
            using (MemoryStream ms = new MemoryStream())
            {
                var gZipStream = new GZipStream(ms, CompressionMode.Compress);
                gZipStream.Write(fromBase64Str, 0, fromBase64Str.Length);
                // The gzip stream must be closed before ToArray so that its buffered data and
                // footer reach the memory stream. ToArray still works after that close also closes
                // ms.
                gZipStream.Close();
                compressStrByteArray = ms.ToArray();
            }
            return Convert.ToBase64String(compressStrByteArray);
        }

        /// <summary>
        /// Expects Base64 gzip data as made by Compress. Invalid Base64 or a payload that is not
        /// gzip throws from Convert or GZipStream.
        /// </summary>
        public static string Decompress(string str)
        {
            var fromBase64CompressStr = Convert.FromBase64String(str);
            byte[] decompressStrByteArray = null;
            using (MemoryStream decompressMemory = new MemoryStream())
            {
                using (MemoryStream compressMemory = new MemoryStream(fromBase64CompressStr))
                {
                    var gZipStream = new GZipStream(compressMemory, System.IO.Compression.CompressionMode.Decompress);
                    gZipStream.CopyTo(decompressMemory);
                    gZipStream.Close();
                    decompressStrByteArray = decompressMemory.ToArray();
                }
            }
            return Encoding.Default.GetString(decompressStrByteArray);
        }
        /// <summary>
        /// Loads a bill by id or bill number with a narrow set of columns and returns it as
        /// indented JSON. It returns a prompt text when neither key is usable, and an empty string
        /// when the load does not find exactly one bill.
        /// </summary>
        public static string LoadBillData(Context ctx, BusinessInfo businessInfo, long billID, string billNO)
        {
            // The selected columns are the primary key, the bill number and status fields when the
            // form has them, the first field of each entry, and the link fields. The JSON
            // therefore shows the header, entry rows and source-link data without the full field
            // set.
            List<SelectorItemInfo> selectors = new List<SelectorItemInfo>();
            selectors.Add(new SelectorItemInfo(businessInfo.GetForm().PkFieldName));
            Field billNoField = businessInfo.GetBillNoField();
            if (billNoField != null)
            {
                selectors.Add(new SelectorItemInfo(billNoField.Key));
            }
            Field billStatusField = businessInfo.GetBillStatusField();
            if (billStatusField != null)
            {
                selectors.Add(new SelectorItemInfo(billStatusField.Key));
            }
            // Only entry entities that are not sub-entries are kept. First throws when such an
            // entry has no fields, so each one must have at least one. The query is lazy and is
            // evaluated again in the loop after loading.
            var entrys = businessInfo.Entrys.Where(t => t is EntryEntity && !(t is SubEntryEntity));
            foreach (var entry in entrys)
            {
                var firstField = entry.Fields.First();
                selectors.Add(new SelectorItemInfo(firstField.Key));
            }

            var linkEntries = businessInfo.GetForm().LinkSet.LinkEntitys;
            // Only the first link entity contributes: its source bill number and bill type, key,
            // parent entity, table name, and the flow, flow line, rule, source table, source bill
            // and source id field keys.
            if (linkEntries != null && linkEntries.Count > 0)
            {
                selectors.Add(new SelectorItemInfo(linkEntries[0].SrcBillNoKey));
                selectors.Add(new SelectorItemInfo(linkEntries[0].SrcBillTypeKey));
                selectors.Add(new SelectorItemInfo(linkEntries[0].Key));
                selectors.Add(new SelectorItemInfo(linkEntries[0].ParentEntityKey));
                selectors.Add(new SelectorItemInfo(linkEntries[0].TableName));
                selectors.Add(new SelectorItemInfo(linkEntries[0].FlowIdFieldKey()));
                selectors.Add(new SelectorItemInfo(linkEntries[0].FlowLineIdFieldKey()));
                selectors.Add(new SelectorItemInfo(linkEntries[0].RuleIdFieldKey()));
                selectors.Add(new SelectorItemInfo(linkEntries[0].STableNameFieldKey()));
                selectors.Add(new SelectorItemInfo(linkEntries[0].SBillIdFieldKey()));
                selectors.Add(new SelectorItemInfo(linkEntries[0].SIdKey()));
            }

            OQLFilter oQLFilter = null;
            // The id takes priority. The bill number is used only when the id is 0 or negative and
            // the form has a bill number field.
            if (billID > 0)
            {
                oQLFilter = new OQLFilter();
                oQLFilter.Add(new OQLFilterHeadEntityItem
                {
                    EntityKey = "FBillHead",
                    FilterString = string.Format("FID='{0}'", billID)
                });
            }
            else if (billNoField != null && !string.IsNullOrWhiteSpace(billNO))
            {
                oQLFilter = new OQLFilter();
                oQLFilter.Add(new OQLFilterHeadEntityItem
                {
                    EntityKey = "FBillHead",
                    FilterString = string.Format("{0} = '{1}'", billNoField.Key, billNO.Replace("'", "''"))
                });
            }
            else
            {
                return ResManager.LoadKDString("请输入单据内码或编码。", "00215178000026678",
                    SubSystemType.BOS);
            }
            var loadDatas = BusinessDataServiceHelper.Load(ctx, businessInfo, selectors, oQLFilter);
            // Zero matches and several matches both yield an empty string; only a single bill is
            // serialized.
            if (loadDatas.Length == 1)
            {
                // Before serializing, the first field of every row in each entry is set to null on
                // the loaded object, so those values appear as null in the JSON. Nothing here
                // saves the object.
                foreach (var entry in entrys)
                {
                    var firstField = entry.Fields.First();
                    var block = entry.DynamicProperty.GetValue(loadDatas[0]) as DynamicObjectCollection;
                    if (block != null)
                    {
                        foreach (var row in block)
                        {
                            if ((firstField.DynamicProperty) != null && row != null)
                            {
                                firstField.DynamicProperty.SetValue(row, null);
                            }
                        }
                    }
                }

                var json = KDObjectConverter.SerializeObject(loadDatas[0]);
                return FormatJSON(json);
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the input untouched when it is blank or lacks an XML declaration, so plain text
        /// passes through. Otherwise it reparses the XML and rewrites it with indentation.
        /// </summary>
        public static string FormatXML(string xmlString)
        {
            if (string.IsNullOrWhiteSpace(xmlString) || !xmlString.Contains("<?xml version"))
            {
                return xmlString;
            }
            var XMLStr = string.Empty;
            XmlDocument xmlDoc = XmlUtils.LoadSecureXmlDocByStr(xmlString);
            using (MemoryStream ms = new MemoryStream())
            {
                XmlTextWriter writer = new XmlTextWriter(ms, null){Formatting = System.Xml.Formatting.Indented};
                xmlDoc.Save(writer);
                using (var sr = new StreamReader(ms))
                {
                    // Save leaves the stream at its end, so it is rewound to 0 before reading.
                    ms.Position = 0;
                    XMLStr = sr.ReadToEnd();
                }
            }
            return XMLStr;
        }

        /// <summary>
        /// 格式化Json字符
        /// </summary>
        /// <param name="jsonString">Json字符</param>
        /// <returns>格式化后的Json字符</returns>
        public static string FormatJSON(string jsonString)
        {
            var jsonStr = string.Empty;
            var jsonParse = new JsonSerializer();
            using (TextReader tr = new StringReader(jsonString))
            using (JsonTextReader jtr = new JsonTextReader(tr))
            {
                // Deserializing without a target type gives a generic token tree, which is written
                // back out with four-space indentation. Invalid JSON throws from the reader.
                var parsedJson = jsonParse.Deserialize(jtr);
                // When parsing yields null, the method returns an empty string rather than the
                // input.
                if (parsedJson != null)
                {
                    StringBuilder stringBuilder = new StringBuilder();
                    using (StringWriter stringWriter = new StringWriter(stringBuilder))
                    using (JsonTextWriter jsonWriter = new JsonTextWriter(stringWriter)
                           {
                               Formatting = Newtonsoft.Json.Formatting.Indented,
                               Indentation = 4,
                               IndentChar = ' '
                           })
                    {
                        jsonParse.Serialize(jsonWriter, parsedJson);
                        jsonStr = stringBuilder.ToString();
                    }
                }
            }
            return jsonStr;
        }

        /// <summary>
        /// 查询监控详细数据
        /// </summary>
        internal static string GetDataMonitorById(Context ctx, int id)
        {
            // TOP 1 takes a single record even if several share the id. The id goes in as a typed
            // parameter.
            string sql = @"SELECT TOP 1 FMONITORDATA FROM T_BF_MONITORDATA WHERE FID = @FID";
            string data = DBServiceHelper.ExecuteScalar(ctx, sql, "", new SqlParam("@FID", KDDbType.Int32, id));
            // A missing or blank record becomes a fixed message text instead of JSON. Stored data
            // that is not valid JSON makes FormatJSON throw.
            if (string.IsNullOrWhiteSpace(data))
            {
                data = "没有查询到对应的监控数据。";
            }
            else
            {
                data = FormatJSON(data);
            }
            return data;
        }
    }
}
