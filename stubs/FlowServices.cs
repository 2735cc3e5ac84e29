// stand-in for the host platform: Kingdee.BOS.ServiceHelper: flow definitions and their versions (T_BF_PROCDEF, T_BF_DEFVERSION)
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Host;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.ServiceHelper
{

    /// <summary>Flow definitions and versions.</summary>
    public static partial class BusinessFlowServiceHelper
    {
        /// <summary>The stored flow definition: number, name, entry form, kernel and designer XML.</summary>
        public static BusinessflowModel GetModelById(Context ctx, string id)
        {
            Dictionary<string, object> row = ProcDefRow(id);
            if (row == null) throw new InvalidOperationException("stand-in: no flow definition " + id);
            return new BusinessflowModel
            {
                Id = id, Number = DefText(row["FNUMBER"]), Name = new LocaleValue(DefText(row["FNAME"])), ObjectTypeId = DefText(row["FOBJECTTYPEID"]),
                KernelXml = DefText(row["FKERNELXML"]), DesignerXml = DefText(row["FDESIGNERXML"])
            };
        }

        /// <summary>The versions of these definitions that flow instances use (FPROCDEFID, FNUMBER, FID).</summary>
        public static DynamicObjectCollection GetUsedFlowIds(Context ctx, string[] ids)
        {
            List<SqlParam> ps = new List<SqlParam>();
            return DBServiceHelper.ExecuteDynamicObject(ctx, "SELECT v.FPROCDEFID, coalesce(p.FNUMBER, ' ') AS FNUMBER, v.FID FROM T_BF_DEFVERSION v"
                + " INNER JOIN T_BF_PROCDEF p ON p.FID = v.FPROCDEFID WHERE v.FPROCDEFID IN " + HostDatabase.InList(ps, ids)
                + " AND EXISTS (SELECT 1 FROM T_BF_INSTANCE i WHERE i.FFLOWID = v.FID) ORDER BY v.FPROCDEFID, v.FNVERSION", null, null, CommandType.Text, ps.ToArray());
        }

        /// <summary>The next version number of a definition: the highest numeric version + 1 ("1" for the first).</summary>
        public static string GetVersionSerialNumber(Context ctx, string procDefId)
        {
            long max = 0;
            foreach (Dictionary<string, object> row in HostDatabase.Query("SELECT FNVERSION FROM T_BF_DEFVERSION WHERE FPROCDEFID = @id", new[] { new SqlParam("@id", KDDbType.String, procDefId) }))
            {
                long n;
                if (long.TryParse(DefText(row["FNVERSION"]).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > max) max = n;
            }
            return (max + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The given version becomes the definition's only default version.</summary>
        public static void SetDefaultVersion(Context ctx, string procDefId, string versionId)
        {
            HostDatabase.Execute("UPDATE T_BF_DEFVERSION SET FISDEFAULT = CASE WHEN FID = @v THEN 1 ELSE 0 END WHERE FPROCDEFID = @p",
                new[] { new SqlParam("@v", KDDbType.String, versionId), new SqlParam("@p", KDDbType.String, procDefId) });
        }

        /// <summary>Sets the status code (0 enabled, 1 disabled) of the versions.</summary>
        public static void SetVersionsStatus(Context ctx, string[] versionIds, int status)
        {
            foreach (string id in versionIds ?? new string[0])
            {
                HostDatabase.Execute("UPDATE T_BF_DEFVERSION SET FSTATUS = @s WHERE FID = @id",
                    new[] { new SqlParam("@s", KDDbType.String, status.ToString(CultureInfo.InvariantCulture)), new SqlParam("@id", KDDbType.String, id) });
            }
        }

        /// <summary>One message per line between two bill nodes with no usable convert rule from the source form to the target form.</summary>
        public static string[] ValidateConvert(Context ctx, BusinessflowModel model)
        {
            FlowElement flow = model.Definition ?? (FlowElement)FlowElement.GetDcxmlSerializer().DeserializeFromString(FlowElement.DeserializeFromBase64(model.KernelXml));
            List<string> messages = new List<string>();
            if (flow == null) return messages.ToArray();
            foreach (LineElement line in flow.Lines)
            {
                BillNodeElement source = flow.Nodes.OfType<BillNodeElement>().FirstOrDefault(n => n.Id == line.SourceNodeId);
                BillNodeElement target = flow.Nodes.OfType<BillNodeElement>().FirstOrDefault(n => n.Id == line.TargetNodeId);
                if (source == null || target == null) continue;
                if (HostDatabase.ExecuteScalar("SELECT 1 FROM T_META_CONVERTRULE WHERE FSOURCEFORMID = @s AND FTARGETFORMID = @t AND FFORBIDSTATUS = 'A'",
                    new[] { new SqlParam("@s", KDDbType.String, source.FormId), new SqlParam("@t", KDDbType.String, target.FormId) }) == null)
                {
                    messages.Add(string.Format("“{0}”到“{1}”没有可用的单据转换规则", source.FormId, target.FormId));
                }
            }
            return messages.ToArray();
        }

        /// <summary>True when the flow has no version with this number yet.</summary>
        public static bool ValidateVersionNo(Context ctx, string procDefId, string versionNo)
        {
            return HostDatabase.ExecuteScalar("SELECT 1 FROM T_BF_DEFVERSION WHERE FPROCDEFID = @p AND FNVERSION = @n",
                new[] { new SqlParam("@p", KDDbType.String, procDefId), new SqlParam("@n", KDDbType.String, versionNo) }) == null;
        }

        internal static Dictionary<string, object> ProcDefRow(string id)
        {
            return HostDatabase.Query("SELECT * FROM T_BF_PROCDEF WHERE FID = @id", new[] { new SqlParam("@id", KDDbType.String, id) }).FirstOrDefault();
        }

        internal static string DefText(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>Inserts the version row, or overwrites the row stored under OldId; a default version becomes the only default.</summary>
        internal static void SaveVersion(Context ctx, BusinessFlowVersionMetadata v)
        {
            string now = HostDatabase.FormatDate(DateTime.Now);
            bool exists = !HostOrm.IsBlank(v.OldId) && HostDatabase.ExecuteScalar("SELECT 1 FROM T_BF_DEFVERSION WHERE FID = @old", new[] { new SqlParam("@old", KDDbType.String, v.OldId) }) != null;
            SqlParam[] ps =
            {
                new SqlParam("@id", KDDbType.String, v.Id), new SqlParam("@old", KDDbType.String, v.OldId), new SqlParam("@proc", KDDbType.String, v.ProcDefId),
                new SqlParam("@name", KDDbType.String, v.Name == null ? " " : v.Name.ToString()), new SqlParam("@no", KDDbType.String, v.NVersion),
                new SqlParam("@status", KDDbType.String, v.Status.ToString(CultureInfo.InvariantCulture)), new SqlParam("@def", KDDbType.Int32, v.IsDefault ? 1 : 0),
                new SqlParam("@desc", KDDbType.String, v.Description == null ? " " : v.Description.ToString()), new SqlParam("@obj", KDDbType.String, v.ObjectTypeId),
                new SqlParam("@model", KDDbType.Int32, v.ModelTypeId), new SqlParam("@kernel", KDDbType.String, FlowElement.GetDcxmlSerializer().SerializeToString(v.Flow)),
                new SqlParam("@designer", KDDbType.String, v.DesignerXml), new SqlParam("@isv", KDDbType.String, v.ISV == null ? null : v.ISV.Name),
                new SqlParam("@user", KDDbType.Int64, ctx.UserId), new SqlParam("@now", KDDbType.String, now)
            };
            HostDatabase.Execute(exists
                ? "UPDATE T_BF_DEFVERSION SET FID = @id, FPROCDEFID = @proc, FNAME = @name, FNVERSION = @no, FSTATUS = @status, FISDEFAULT = @def, FDESCRIPTION = @desc, FOBJECTTYPEID = @obj,"
                    + " FMODELTYPEID = @model, FKERNELXML = @kernel, FDESIGNERXML = @designer, FISV = @isv, FMODIFIERID = @user, FMODIFYDATE = @now WHERE FID = @old"
                : "INSERT INTO T_BF_DEFVERSION (FID, FPROCDEFID, FNAME, FNVERSION, FSTATUS, FISDEFAULT, FDESCRIPTION, FOBJECTTYPEID, FMODELTYPEID, FKERNELXML, FDESIGNERXML, FISV,"
                    + " FCREATORID, FCREATEDATE, FMODIFIERID, FMODIFYDATE) VALUES (@id, @proc, @name, @no, @status, @def, @desc, @obj, @model, @kernel, @designer, @isv, @user, @now, @user, @now)", ps);
            if (v.IsDefault) SetDefaultVersion(ctx, v.ProcDefId, v.Id);
        }
    }

    /// <summary>
    /// Loads and saves metadata. Load results are cast by the callers to FormMetadata,
    /// BusinessFlowMetadata or WriteBackRuleMetadata, which share no base type here, so they are object.
    /// </summary>
    public static partial class MetaDataServiceHelper
    {
        /// <summary>770: a flow definition (null when there is none); 780: a write-back rule.</summary>
        public static object LoadByModelTypeId(Context ctx, string id, int modelTypeId, bool loadReferences)
        {
            if (modelTypeId == 780) return RuleStore.Load(ctx, id);
            // Only model types 770 and 780 are loaded in this stub, and any other type throws
            // NotSupportedException. The platform's LoadByModelTypeId loads metadata of its other
            // model types as well, such as form metadata, which the callers named above cast to
            // FormMetadata.
            if (modelTypeId != 770) throw new NotSupportedException("stand-in: no metadata of model type " + modelTypeId);
            Dictionary<string, object> row = BusinessFlowServiceHelper.ProcDefRow(id);
            if (row == null) return null;
            string kernel = BusinessFlowServiceHelper.DefText(row["FKERNELXML"]);
            return new BusinessFlowMetadata
            {
                Id = id, Name = new LocaleValue(BusinessFlowServiceHelper.DefText(row["FNAME"])), ObjectTypeId = BusinessFlowServiceHelper.DefText(row["FOBJECTTYPEID"]),
                Flow = (FlowElement)FlowElement.GetDcxmlSerializer().DeserializeFromString(kernel), DesignerXml = BusinessFlowServiceHelper.DefText(row["FDESIGNERXML"])
            };
        }

        public static void Save(Context ctx, object metadata)
        {
            Save(ctx, metadata, null);
        }

        /// <summary>A flow version goes to T_BF_DEFVERSION, a write-back rule to the rule store.</summary>
        public static void Save(Context ctx, object metadata, OperateOption option)
        {
            // This stub saves only flow versions and write-back rules, and any other metadata,
            // including null, throws NotSupportedException. The platform's Save also stores its
            // other kinds of metadata, such as form metadata.
            if (metadata is BusinessFlowVersionMetadata version) BusinessFlowServiceHelper.SaveVersion(ctx, version);
            else if (metadata is WriteBackRuleMetadata rule) RuleStore.Save(ctx, rule, option);
            else throw new NotSupportedException("stand-in: cannot save " + (metadata == null ? "null" : metadata.GetType().Name));
        }
    }

}
