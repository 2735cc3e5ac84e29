// stand-in for the host platform: Kingdee.BOS.ServiceHelper: write-back rule metadata and its change log
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Host;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Serialization;

namespace Kingdee.BOS.ServiceHelper
{
    public static partial class MetaDataServiceHelper
    {
        /// <summary>The change log of one metadata object (T_META_METADATALOG), newest first: PK, FCREATETIME, FNAME (the user), FEditType.</summary>
        public static DynamicObjectCollection GetMetadataLog(Context ctx, string metadataId, int metaType)
        {
            return DBServiceHelper.ExecuteDynamicObject(ctx, "SELECT FID AS PK, FCREATETIME, FUSERNAME AS FNAME, FEDITTYPE AS FEditType FROM T_META_METADATALOG WHERE FMETAID = @id AND FMETATYPE = @type ORDER BY FID DESC",
                null, null, System.Data.CommandType.Text, new SqlParam("@id", KDDbType.String, metadataId), new SqlParam("@type", KDDbType.Int32, metaType));
        }

        /// <summary>The metadata XML one change-log entry kept (null when there is no such entry).</summary>
        public static string GetMetadataLogDetail(Context ctx, int logId, int metaType)
        {
            return DBServiceHelper.ExecuteScalar<string>(ctx, "SELECT FMETAXML FROM T_META_METADATALOG WHERE FID = @id AND FMETATYPE = @type", null,
                new SqlParam("@id", KDDbType.Int64, logId), new SqlParam("@type", KDDbType.Int32, metaType));
        }
    }

    /// <summary>
    /// Write-back rules (model type 780): the rule's XML and its list row in T_BF_WRITEBACKRULE, its setting
    /// row (remark, network control) in T_BF_WRITEBACKRULESETTING, and a change-log entry per save.
    /// </summary>
    internal static class RuleStore
    {
        /// <summary>The metadata type the rules' change-log entries are kept under.</summary>
        public const int LogType = 6;

        private static readonly DcxmlSerializer Xml = new DcxmlSerializer(typeof(WriteBackRuleMetadata));

        /// <summary>
        /// The rule with this id, null when there is none: its XML, with what the list row holds over it
        /// (forbid status and package, which list operations change; name and forms when the XML lacks them).
        /// </summary>
        public static object Load(Context ctx, string id)
        {
            Dictionary<string, object> row = HostDatabase.Query("SELECT * FROM T_BF_WRITEBACKRULE WHERE FID = @id", new[] { Id(id) }).FirstOrDefault();
            if (row == null) return null;
            WriteBackRuleMetadata rule = Xml.DeserializeFromString(Text(row["FRULEXML"])) as WriteBackRuleMetadata ?? new WriteBackRuleMetadata();
            rule.Id = id;
            if (string.IsNullOrWhiteSpace(rule.Name)) rule.Name = new LocaleValue(Text(row["FNAME"]), ctx.UserLocale.LCID);
            if (string.IsNullOrWhiteSpace(rule.TargetFormId)) rule.TargetFormId = Text(row["FTARGETFORMID"]);
            if (string.IsNullOrWhiteSpace(rule.SourceFormId)) rule.SourceFormId = Text(row["FSOURCEFORMID"]);
            rule.ForbidStatus = Text(row["FFORBIDSTATUS"]);
            rule.PackageId = string.IsNullOrWhiteSpace(Text(row["FPACKAGEID"])) ? null : Text(row["FPACKAGEID"]);
            return rule;
        }

        /// <summary>
        /// Stores the rule under its id: a rule stored before (under its OldId) is updated, and moves to a new
        /// id with its setting row and log; a new rule gets an empty setting row. An id another rule has is
        /// refused. Appends a log entry with the option's "EditType".
        /// </summary>
        public static void Save(Context ctx, WriteBackRuleMetadata rule, OperateOption option = null)
        {
            Func<string, bool> stored = id => HostDatabase.ExecuteScalar("SELECT 1 FROM T_BF_WRITEBACKRULE WHERE FID = @id", new[] { Id(id) }) != null;
            bool exists = !string.IsNullOrWhiteSpace(rule.OldId) && stored(rule.OldId);
            if (rule.Id != rule.OldId && stored(rule.Id)) throw new KDException(string.Format("反写规则[{0}]已存在。", rule.Id));
            string xml = Xml.SerializeToString(rule);
            SqlParam[] ps =
            {
                Id(rule.Id), new SqlParam("@old", KDDbType.String, rule.OldId), new SqlParam("@name", KDDbType.String, (string)rule.Name),
                new SqlParam("@target", KDDbType.String, rule.TargetFormId), new SqlParam("@source", KDDbType.String, rule.SourceFormId),
                new SqlParam("@forbid", KDDbType.String, rule.ForbidStatus), new SqlParam("@package", KDDbType.String, rule.PackageId),
                new SqlParam("@isv", KDDbType.String, rule.ISV == null ? null : rule.ISV.Name), new SqlParam("@xml", KDDbType.String, xml),
                new SqlParam("@user", KDDbType.Int64, ctx.UserId), new SqlParam("@time", KDDbType.DateTime, DateTime.Now),
                new SqlParam("@username", KDDbType.String, ctx.UserName), new SqlParam("@type", KDDbType.Int32, LogType),
                new SqlParam("@edit", KDDbType.String, option != null && option.Variables.ContainsKey("EditType") ? option.Variables["EditType"] : null)
            };
            // The forbid status is chosen only when a rule is created; an existing rule's is set by the list's operations.
            string set = "FNAME = @name, FTARGETFORMID = @target, FSOURCEFORMID = @source, FPACKAGEID = @package, FISV = @isv, FRULEXML = @xml, FMODIFIERID = @user, FMODIFYDATE = @time";
            HostDatabase.Execute(exists
                ? "UPDATE T_BF_WRITEBACKRULE SET FID = @id, " + set + " WHERE FID = @old; UPDATE T_BF_WRITEBACKRULESETTING SET FID = @id WHERE FID = @old; UPDATE T_META_METADATALOG SET FMETAID = @id WHERE FMETAID = @old AND FMETATYPE = @type"
                : "INSERT INTO T_BF_WRITEBACKRULE (FID, FCREATORID, FCREATEDATE, FFORBIDSTATUS) VALUES (@id, @user, @time, @forbid); UPDATE T_BF_WRITEBACKRULE SET " + set + " WHERE FID = @id;"
                    + " INSERT INTO T_BF_WRITEBACKRULESETTING (FID, FSEQ) SELECT @id, 1 WHERE NOT EXISTS (SELECT 1 FROM T_BF_WRITEBACKRULESETTING WHERE FID = @id)", ps);
            HostDatabase.Execute("INSERT INTO T_META_METADATALOG (FMETAID, FMETATYPE, FCREATETIME, FUSERID, FUSERNAME, FEDITTYPE, FMETAXML)"
                + " VALUES (@id, @type, @time, @user, coalesce((SELECT FNAME FROM T_SEC_USER WHERE FUSERID = @user), @username), @edit, @xml)", ps);
        }

        private static SqlParam Id(string id)
        {
            return new SqlParam("@id", KDDbType.String, id);
        }

        private static string Text(object value)
        {
            return value is string s ? s.Trim() : System.Convert.ToString(value);
        }
    }
}
