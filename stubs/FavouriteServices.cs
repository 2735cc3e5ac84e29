// stand-in for the host platform: Kingdee.BOS.ServiceHelper: favourites, flow versions for the viewers, convert-rule import
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Host;

namespace Kingdee.BOS.ServiceHelper
{
    public static partial class BusinessFlowServiceHelper
    {
        /// <summary>
        /// Adds the published flows (rows of T_BF_PUBLISHENTRY) to the current user's favourites, with what
        /// starting them needs; a flow already there is kept once. False when a flow is not published.
        /// </summary>
        public static bool AddFavouriteBFlow(Context ctx, long[] flowIds)
        {
            bool all = true;
            foreach (long id in flowIds ?? new long[0])
            {
                SqlParam[] ps = { new SqlParam("@flow", KDDbType.Int64, id), new SqlParam("@user", KDDbType.Int64, ctx.UserId), new SqlParam("@time", KDDbType.DateTime, DateTime.Now) };
                if (HostDatabase.ExecuteScalar("SELECT 1 FROM T_BF_PUBLISHENTRY WHERE FENTRYID = @flow", ps) == null)
                {
                    all = false;
                    continue;
                }
                HostDatabase.Execute("INSERT INTO T_BF_FAVOURITE (FUSERID, FFLOWID, FNAME, FENTRYFORMID, FBFVERSIONID, FBILLTYPEID, FCREATETIME)"
                    + " SELECT @user, FENTRYID, FNAME, FENTRYFORMID, FBFVERSIONID, FBILLTYPEID, @time FROM V_BF_PUBLISHENTRY p WHERE FENTRYID = @flow"
                    + " AND NOT EXISTS (SELECT 1 FROM T_BF_FAVOURITE f WHERE f.FUSERID = @user AND f.FFLOWID = p.FENTRYID)", ps);
            }
            return all;
        }

        /// <summary>Removes the current user's favourites (rows of T_BF_FAVOURITE) with these ids; false when one is not the user's favourite.</summary>
        public static bool DelFavouriteBFlow(Context ctx, long[] flowIds)
        {
            int removed = 0;
            foreach (long id in flowIds ?? new long[0])
            {
                removed += HostDatabase.Execute("DELETE FROM T_BF_FAVOURITE WHERE FID = @id AND FUSERID = @user",
                    new[] { new SqlParam("@id", KDDbType.Int64, id), new SqlParam("@user", KDDbType.Int64, ctx.UserId) });
            }
            return removed == (flowIds ?? new long[0]).Length;
        }

        /// <summary>The entry form of a flow version; null for an unknown version.</summary>
        public static string GetFlowVersionEntryFormId(Context ctx, string flowId)
        {
            BusinessFlowVersionMetadata version = LoadFlowVersionMetadata(ctx, flowId);
            return version == null ? null : version.ObjectTypeId;
        }

        /// <summary>A flow version (T_BF_DEFVERSION) with its chart; null for an unknown id.</summary>
        public static BusinessFlowVersionMetadata LoadFlowVersionMetadata(Context ctx, string flowId)
        {
            Dictionary<string, object> row = HostDatabase.Query("SELECT * FROM T_BF_DEFVERSION WHERE FID = @id", new[] { new SqlParam("@id", KDDbType.String, flowId) }).FirstOrDefault();
            if (row == null) return null;
            Func<string, string> text = c => row[c] == null ? null : System.Convert.ToString(row[c], CultureInfo.InvariantCulture);
            return new BusinessFlowVersionMetadata
            {
                Id = text("FID"),
                OldId = text("FID"),
                Name = new LocaleValue(text("FNAME")),
                Description = new LocaleValue(text("FDESCRIPTION")),
                ProcDefId = text("FPROCDEFID"),
                NVersion = text("FNVERSION"),
                ObjectTypeId = text("FOBJECTTYPEID"),
                DesignerXml = text("FDESIGNERXML"),
                Status = int.TryParse(text("FSTATUS"), out int status) ? status : 0,
                IsDefault = text("FISDEFAULT") == "1"
            };
        }
    }

    public static partial class ConvertServiceHelper
    {
        /// <summary>The host's convert-rule import is not rebuilt: the call is recorded with its argument.</summary>
        public static void SplitConvertRule(Context ctx, string destFormId)
        {
            HostOutput.Write("service: ConvertServiceHelper.SplitConvertRule(" + (destFormId ?? "null") + ")");
        }
    }
}
