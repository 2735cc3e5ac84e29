using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Business.BusinessFlowPlugIn.Instances;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Host;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Xunit;

namespace BusinessFlowPlugIn.Tests
{
	public class DataServicesTests
	{
		private static readonly Context Ctx = new Context();

		[Fact]
		public void InstanceStatisticsAndDialectRewritesRunOnSeededRows()
		{
			HostDatabase.Reset();
			DBServiceHelper.Execute(Ctx, "INSERT INTO T_BF_INSTANCE (FINSTANCEID, FFLOWID, FSTARTTIME) VALUES ('i1', 'v1', '2024-01-01 08:00:00'), ('i2', ' ', '2024-02-01 08:00:00')");
			DBServiceHelper.Execute(Ctx, "INSERT INTO T_BF_INSTANCEENTRY (FROUTEID, FINSTANCEID, FTTABLENAME) VALUES ('r1', 'i1', 'T_A'), ('r2', 'i1', 'T_A'), ('r3', 'i2', 'T_B')");
			var stat = DataQueryToolsHelper.GetInstanceStatInfo(Ctx);
			Assert.Equal(2, stat["FInstanceCount"]);
			Assert.Equal(2, stat["FInstanceNodeCount"]);
			Assert.Equal(3, stat["FInstanceEntryCount"]);
			Assert.Equal(0, stat["FInstanceHisCount"]);
			Assert.Equal("i2", DBServiceHelper.ExecuteScalar<string>(Ctx, "select top 1 FINSTANCEID from T_BF_INSTANCE order by FSTARTTIME desc", null));
			Assert.Equal("2024-01", DBServiceHelper.ExecuteScalar(Ctx, "select to_char(FSTARTTIME,'yyyy-mm') from T_BF_INSTANCE where FINSTANCEID = @id", "", new SqlParam("@id", KDDbType.String, "i1")));
			var rows = DBServiceHelper.ExecuteDynamicObject(Ctx, "select FINSTANCEID from T_BF_INSTANCE where FFLOWID <> ' '", null, null, System.Data.CommandType.Text);
			Assert.Equal("i1", Assert.Single(rows)["FINSTANCEID"]);
		}

		[Fact]
		public void PermissionItemIsGrantedOnlyByARow()
		{
			HostDatabase.Reset();
			DBServiceHelper.Execute(Ctx, "INSERT INTO T_SEC_PERMISSION VALUES (100001, 'BOS_BFDesigner', 'p-new')");
			var designer = new BusinessObject { Id = "BOS_BFDesigner" };
			Assert.True(PermissionServiceHelper.FuncPermissionAuth(Ctx, designer, "p-new").Passed);
			Assert.False(PermissionServiceHelper.FuncPermissionAuth(Ctx, designer, "p-publish").Passed);
			Assert.False(PermissionServiceHelper.FuncPermissionAuth(new Context { UserId = 100002 }, designer, "p-new").Passed);
		}

		[Fact]
		public void LogEntryIsStoredAndRecorded()
		{
			HostDatabase.Reset();
			LogServiceHelper.WriteLog(Ctx, new LogObject { ObjectTypeId = "BOS_BFDesigner", OperateName = "发布", Description = "版本 1.0 发布成功" });
			Assert.Equal("版本 1.0 发布成功", DBServiceHelper.ExecuteScalar<string>(Ctx, "select FDESCRIPTION from T_BAS_OPERATELOG where FUSERID = 100001", null));
			Assert.Contains("log: 版本 1.0 发布成功", HostOutput.Lines);
		}

		private const string BillForm = @"{ ""id"": ""TST_Bill"", ""name"": ""测试单"", ""kind"": ""bill"", ""subsystem"": ""TST"", ""table"": ""T_TST_BILL"", ""billNoField"": ""FNumber"",
			""fields"": [ { ""key"": ""FNumber"", ""type"": ""text"", ""property"": ""Number"" }, { ""key"": ""FStatus"", ""type"": ""combo"", ""items"": [ [""0"", ""启用""], [""1"", ""禁用""] ] },
				{ ""key"": ""FCreator"", ""type"": ""basedata"", ""lookup"": ""SEC_User"", ""column"": ""FCREATORID"", ""property"": ""Creator"" }, { ""key"": ""FClosed"", ""type"": ""checkbox"" } ],
			""entries"": [ { ""key"": ""FEntity"", ""table"": ""T_TST_BILLENTRY"", ""pk"": ""FENTRYID"", ""fields"": [ { ""key"": ""FQty"", ""type"": ""decimal"" }, { ""key"": ""FNote"", ""type"": ""multilang"" } ] } ] }";

		[Fact]
		public void BillSavedWithEntryAndBaseDataLoadsBack()
		{
			HostDatabase.Reset();
			FormRegistry.Register(BillForm);
			DBServiceHelper.Execute(Ctx, "CREATE TABLE T_TST_BILL (FID INTEGER PRIMARY KEY, FNUMBER TEXT, FSTATUS TEXT, FCREATORID INTEGER, FCLOSED INTEGER);"
				+ "CREATE TABLE T_TST_BILLENTRY (FENTRYID INTEGER PRIMARY KEY, FID INTEGER, FSEQ INTEGER, FQTY REAL, FNOTE TEXT);"
				+ "INSERT INTO T_SEC_USER VALUES (100001, 'demo', '演示用户')");
			Assert.Equal("TST", DBServiceHelper.ExecuteScalar<string>(Ctx, "select FSUBSYSID from T_META_OBJECTTYPE where FID = 'TST_Bill'", null));

			BusinessInfo info = ((FormMetadata)MetaDataServiceHelper.Load(Ctx, "TST_Bill", true)).BusinessInfo;
			DynamicObject bill = HostOrm.NewObject(info);
			bill["Number"] = "B001";
			bill["FStatus"] = "1";
			bill["FClosed"] = true;
			bill["Creator_Id"] = 100001L;
			var rows = (DynamicObjectCollection)bill["FEntity"];
			foreach (decimal qty in new[] { 2m, 3.5m })
			{
				DynamicObject row = HostOrm.NewObject(info, info.GetEntity("FEntity"));
				row["FQty"] = qty;
				row["FNote"] = new LocaleValue("行" + qty);
				rows.Add(row);
			}
			var result = BusinessDataServiceHelper.Save(Ctx, info, new[] { bill }, null, "Save");
			Assert.True(result.IsSuccess);
			Assert.Equal("B001", Assert.Single(result.OperateResult).Name);
			Assert.Equal(1L, bill["Id"]);

			DynamicObject loaded = Assert.Single(BusinessDataServiceHelper.Load(Ctx, "TST_Bill", null, OQLFilter.CreateHeadEntityFilter("FNumber = 'B001'")));
			Assert.Equal("1", loaded["FStatus"]);
			Assert.Equal(true, loaded["FClosed"]);
			Assert.Equal(100001L, loaded["Creator_Id"]);
			Assert.Equal("演示用户", ((DynamicObject)loaded["Creator"])["Name"].ToString());
			var entry = (DynamicObjectCollection)loaded["FEntity"];
			Assert.Equal(new[] { 2m, 3.5m }, entry.Select(r => (decimal)r["FQty"]));
			Assert.IsType<LocaleValue>(entry[1]["FNote"]);

			entry.RemoveAt(0);
			BusinessDataServiceHelper.Save(Ctx, info, new[] { loaded }, null, "Save");
			DynamicObject again = BusinessDataServiceHelper.LoadSingle(Ctx, 1L, info.GetDynamicObjectType());
			Assert.Equal(3.5m, (decimal)Assert.Single((DynamicObjectCollection)again["FEntity"])["FQty"]);
			var query = QueryServiceHelper.GetDynamicObjectCollection(Ctx, new Kingdee.BOS.Core.SqlBuilder.QueryBuilderParemeter { FormId = "TST_Bill",
				SelectItems = new List<SelectorItemInfo> { new SelectorItemInfo("FNumber"), new SelectorItemInfo("FQty") }, FilterClauseWihtKey = "FStatus = '1'" });
			Assert.Equal(3.5m, Assert.Single(query)["FQty"]);
		}
	}
}
