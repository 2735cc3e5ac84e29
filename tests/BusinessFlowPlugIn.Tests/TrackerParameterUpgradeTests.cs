/*
 * Plays script lines against a reset host to check three features. The first is tracking linked
 * bills down or up from a bill list by a chosen filter scheme; the second, the data-centre system
 * parameters; the third, the business-flow data upgrade with its progress and cancel handling. The
 * tracking tests share SeedBills, which builds two list forms with entry-level link rows and
 * filter schemes. The parameter and upgrade tests insert their own rows after Start.Reset.
 * Assertions check the printed lines and, for the upgrade, the database afterwards.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.Host;
using Xunit;

namespace BusinessFlowPlugIn.Tests
{
    /// <summary>Jobs 59–61: tracking by filter scheme from a bill list, the system parameters, the data upgrade.</summary>
    public class TrackerParameterUpgradeTests
    {
        /// <summary>
        /// Template for string.Format: {0} is the form id, {1} the name and {2} the head table;
        /// doubled braces are literal JSON braces. The entry and link tables are named by suffix,
        /// so T_TRK_ORDER gives T_TRK_ORDERENTRY and T_TRK_ORDERENTRY_LK.
        /// </summary>
        private const string Bill = @"{{ ""id"": ""{0}"", ""name"": ""{1}"", ""kind"": ""list"", ""table"": ""{2}"", ""pk"": ""FID"",
            ""fields"": [ {{ ""key"": ""FBillNo"" }}, {{ ""key"": ""FCustomer"" }} ],
            ""entries"": [ {{ ""key"": ""FEntity"", ""table"": ""{2}ENTRY"", ""pk"": ""FEntryID"", ""fields"": [ {{ ""key"": ""FMaterial"" }} ],
                ""subEntries"": [ {{ ""key"": ""FEntity_Link"", ""link"": true, ""table"": ""{2}ENTRY_LK"", ""pk"": ""FLinkId"" }} ] }} ] }}";

        /// <summary>
        /// Builds the tracking data. Orders 1 and 2 belong to customer C1 and order 3 to C2. Order
        /// entries 11, 12 and 13 link to delivery entries 21, 22 and 23, so order 3, with only
        /// entry 14, has nothing downstream. Table numbers T2 and T3 map the link rows to the two
        /// FEntity entries.
        /// </summary>
        private static void SeedBills()
        {
            Start.Reset();
            Start.AddForms("bf-tracker-forms", string.Format(Bill, "TRK_Order", "销售订单", "T_TRK_ORDER"), string.Format(Bill, "TRK_Delivery", "发货通知单", "T_TRK_DELIVERY"));
            // S1 is the order default and filters customer C1; S2 matches no customer, S3 is C2
            // and S4 is material M2. S5 belongs to another user and is not listed, and D1 is the
            // delivery default with no filter.
            Start.Play(
                "sql CREATE TABLE T_TRK_ORDER (FID INTEGER PRIMARY KEY, FBILLNO TEXT, FCUSTOMER TEXT); CREATE TABLE T_TRK_ORDERENTRY (FENTRYID INTEGER PRIMARY KEY, FID INTEGER, FMATERIAL TEXT)",
                "sql CREATE TABLE T_TRK_DELIVERY (FID INTEGER PRIMARY KEY, FBILLNO TEXT, FCUSTOMER TEXT); CREATE TABLE T_TRK_DELIVERYENTRY (FENTRYID INTEGER PRIMARY KEY, FID INTEGER, FMATERIAL TEXT)",
                "sql INSERT INTO T_TRK_ORDER VALUES (1, 'SO1', 'C1'), (2, 'SO2', 'C1'), (3, 'SO3', 'C2'); INSERT INTO T_TRK_ORDERENTRY VALUES (11, 1, 'M1'), (12, 1, 'M2'), (13, 2, 'M1'), (14, 3, 'M3')",
                "sql INSERT INTO T_TRK_DELIVERY VALUES (7, 'DN1', 'C1'), (8, 'DN2', 'C1'); INSERT INTO T_TRK_DELIVERYENTRY VALUES (21, 7, 'M1'), (22, 7, 'M2'), (23, 8, 'M1')",
                "sql INSERT INTO T_BF_TABLEDEFINE (FTABLEID, FTABLENUMBER, FFORMID, FENTITYKEY) VALUES (1, 'T1', 'TRK_Order', 'FBillHead'), (2, 'T2', 'TRK_Order', 'FEntity'), (3, 'T3', 'TRK_Delivery', 'FEntity')",
                "sql INSERT INTO T_META_CONVERTRULE (FID, FSOURCEFORMID, FTARGETFORMID) VALUES ('R1', 'TRK_Order', 'TRK_Delivery')",
                "sql INSERT INTO T_BF_INSTANCEENTRY (FROUTEID, FSTABLEID, FSID, FTTABLEID, FTID) VALUES ('r1', 'T2', 11, 'T3', 21), ('r2', 'T2', 12, 'T3', 22), ('r3', 'T2', 13, 'T3', 23)",
                "sql INSERT INTO T_BAS_FILTERSCHEME (FID, FFORMID, FUSERID, FNAME, FFILTERSQL, FISDEFAULT) VALUES ('S1', 'TRK_Order', 0, 'C1', 'FCustomer = ''C1''', 1), ('S2', 'TRK_Order', 0, 'C9', 'FCustomer = ''C9''', 0), ('S3', 'TRK_Order', 0, 'C2', 'FCustomer = ''C2''', 0), ('S4', 'TRK_Order', 0, 'M2', 'FMaterial = ''M2''', 0), ('S5', 'TRK_Order', 100002, 'other', ' ', 0), ('D1', 'TRK_Delivery', 0, 'all', ' ', 1)");
        }

        [Fact]
        public void TrackDownAndUpByFilterSchemeOpensTheResultListInATab()
        {
            SeedBills();
            // Tracks down from the order list with the default scheme, then double-clicks the
            // delivery node twice.
            List<string> lines = Start.Play("open TRK_Order", "op FilterTrackDown", "show", "dblnode TRK_Delivery", "dblnode TRK_Delivery");
            Assert.Contains("title: 销售订单按过滤方案下查", lines);
            Assert.Contains("control FLstScheme: value=S1 items=S1:C1,S2:C9,S3:C2,S4:M2", lines);
            // S1 covers orders 1 and 2, whose entries 11, 12 and 13 reach three delivery entries.
            Assert.Contains("control FTreeView: tree=AllNode(全部)[TRK_Delivery(发货通知单(3))]", lines);
            // The result list is filtered on the linked target entry ids.
            Assert.Contains("form shown: TRK_Delivery {OpenSource=Track, filter=FEntity_FEntryID IN (21,22,23)}", lines);
            // Bill 7 is listed twice because two of its entries, 21 and 22, match. The second
            // double-click adds only another tab line.
            Assert.Equal(new[] { "rows: 3", "row 7: FBillNo=DN1; FCustomer=C1", "row 7: FBillNo=DN1; FCustomer=C1", "row 8: FBillNo=DN2; FCustomer=C1", "tab FTab: page 0", "tab FTab: page 0" }, lines.GetRange(lines.Count - 6, 6));
            // S4 keeps only order entry 12, which links to entry 22. The open delivery list is
            // closed and opened again with the narrower filter.
            lines = Start.Play("set FLstScheme S4", "show", "dblnode TRK_Delivery");
            Assert.Contains("close: TRK_Delivery", lines);
            Assert.Contains("control FTreeView: tree=AllNode(全部)[TRK_Delivery(发货通知单(1))]", lines);
            Assert.Contains("form shown: TRK_Delivery {OpenSource=Track, filter=FEntity_FEntryID IN (22)}", lines);
            Assert.Equal("tab FTab: page 0", lines[lines.Count - 1]);
            // Returning to S1 brings the count back to three.
            lines = Start.Play("close TRK_Delivery", "set FLstScheme S1", "show");
            Assert.Contains("control FTreeView: tree=AllNode(全部)[TRK_Delivery(发货通知单(3))]", lines);
            // Tracking up from the delivery list with D1 finds the three order entries behind
            // entries 21 to 23.
            lines = Start.Play("close", "open TRK_Delivery", "op FilterTrackUp", "show");
            Assert.Contains("title: 发货通知单按过滤方案上查", lines);
            Assert.Contains("control FTreeView: tree=AllNode(全部)[TRK_Order(销售订单(3))]", lines);
        }

        [Fact]
        public void SchemesWithoutBillsOrLinksGiveTheirMessages()
        {
            SeedBills();
            // S2 selects no orders, so the tree keeps only its root and the no-data notice is
            // shown.
            List<string> lines = Start.Play("open TRK_Order", "op FilterTrackDown", "set FLstScheme S2", "show");
            Assert.Contains("message(Notice): 此过滤方案下没有任何数据。", lines);
            Assert.Contains("control FTreeView: tree=AllNode(全部)", lines);
            // S3 selects order 3, whose entry has no link, so the notice is about downstream data
            // instead.
            Assert.Contains("message(Notice): 此过滤方案下没有任何下游数据。", Start.Play("set FLstScheme S3"));
            // Delivery bills have no links leading onward, so tracking down from them gives the
            // same notice.
            Assert.Contains("message(Notice): 此过滤方案下没有任何下游数据。", Start.Play("close", "open TRK_Delivery", "op FilterTrackDown"));
        }

        /// <summary>
        /// Two write-back rules that a parameter row can pick; R2's name appears in the repeat
        /// notice.
        /// </summary>
        private const string Rules = "sql INSERT INTO T_BF_WRITEBACKRULE (FID, FNUMBER, FNAME) VALUES ('R1', 'WB1', '订单反写'), ('R2', 'WB2', '发货反写')";

        [Fact]
        public void AdministratorSetsTheDataCentreParameters()
        {
            Start.Reset();
            // Parameter row P0 already has a log row for R1. User 1 opens the form and adds a row
            // picking R2.
            List<string> lines = Start.Play(Rules,
                "sql INSERT INTO T_BF_SYSPARAMETER VALUES ('P0', 0, 3, 6, 12, 7); INSERT INTO T_BF_SYSPARAMWBLOG VALUES (1, 'P0', 1, 'R1')",
                "user 1", "open BOS_SystemParameter", "op NewEntry", "pick FWBRule R2", "show", "close", "show");
            Assert.Contains("form shown: BF_SysParameter {pk=P0}", lines);
            Assert.Contains("value FMonthToHis=3", lines);
            Assert.Contains("value FMonthToFile=12", lines);
            Assert.Contains("value FHoldDays=7", lines);
            Assert.Contains("  1: FSeq=0; FWBRule=R2 发货反写", lines);
            // For user 1 the organisation list holds only the data-centre item 0, and it is
            // selected.
            Assert.Contains("control FOrgId: items=0:【数据中心】", lines);
            Assert.Contains("value FOrgId=0", lines);
        }

        [Fact]
        public void ParametersCorrectMonthsDefaultDaysAndRefuseRepeatsAndAnEleventhRow()
        {
            Start.Reset();
            // Months 0 and -2 are shown as 1, and hold days 0 as 30. Nine log rows exist: row 1
            // has a blank rule, odd rows R1 and even rows R2. A new row picking R2 is refused as a
            // repeat, and the following new row would be the eleventh.
            List<string> lines = Start.Play(Rules,
                "sql INSERT INTO T_BF_SYSPARAMETER VALUES ('P0', 0, 0, -2, 5, 0)",
                "sql WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 9) INSERT INTO T_BF_SYSPARAMWBLOG SELECT i, 'P0', i, CASE WHEN i = 1 THEN ' ' WHEN i % 2 = 1 THEN 'R1' ELSE 'R2' END FROM n",
                "open BOS_SystemParameter", "op NewEntry", "pick FWBRule R2", "op NewEntry", "show", "close", "show");
            Assert.Contains("value FMonthToHis=1", lines);
            Assert.Contains("value FMonthToBK=1", lines);
            Assert.Contains("value FMonthToFile=5", lines);
            Assert.Contains("value FHoldDays=30", lines);
            // The notice numbers each repeated rule, here one line "1.发货反写", before the
            // explanation.
            Assert.Contains("message(Notice): 1.发货反写" + Environment.NewLine + "上面反写规则已经存在，不能重复添加。" + Environment.NewLine, lines);
            // The tenth row, at index 9, stays with no rule after the repeated R2 is refused.
            Assert.Contains("  9: FSeq=0; FWBRule=null", lines);
            Assert.Contains("message(Error): 最多只能配置10条反写规则", lines);
            Assert.Contains("entry FWBLogEntity: 10 rows", lines);
            // Played by the default user rather than user 1, the organisation list carries only a
            // prompt and the choose button is hidden.
            Assert.Contains("control FOrgId: items=0:请以Administrator用户设置本系统参数", lines);
            Assert.Contains("control FbtnOrgChoose: hidden text=选择组织", lines);
        }

        [Fact]
        public void UpgradeMarksTheSnapshotsAndFinishesAtFullProgress()
        {
            Start.Reset();
            // Snapshots a and b are not yet upgraded, while c already is.
            List<string> lines = Start.Play(
                "sql INSERT INTO T_META_TOPCLASS (FID, FNAME, FTOOLTIPS, FSEQ) VALUES ('SCM', '供应链', '供应链管理', 1)",
                "sql INSERT INTO T_BF_INSTANCESNAP (FID, FFORMID, FTABLENAME, FBILLID, FUPGRADED) VALUES ('a', 'F1', 'T_LK', 1, 0), ('b', 'F1', 'T_LK', 2, 0), ('c', 'F1', 'T_LK', 3, 1)",
                "open kd_BusinessFlow_DataUpgrade", "click FbtnUpgrade", "show");
            Assert.Contains("control FSysList: value=[{\"id\":\"*\",\"icon\":\"ListItems.png\",\"text\":\"系统列表\",\"items\":[{\"text\":\"供应链\",\"id\":\"SCM\",\"tooltip\":\"供应链管理\",\"ForeColor\":\"#ff0000\"}]}]", lines);
            Assert.Contains("progress: 100 进度为：100%", lines);
            Assert.Contains("control FUpgradeInfo: value=恭喜您！数据已成功完成升级。", lines);
            Assert.Contains("control FbtnUpgrade: text=确定", lines);
            // After the run no snapshot is left unmarked, and only a and b gained bill-info rows.
            Assert.Equal(0L, HostDatabase.ExecuteScalar("SELECT COUNT(*) FROM T_BF_INSTANCESNAP WHERE FUPGRADED = 0"));
            Assert.Equal("a,b", HostDatabase.ExecuteScalar("SELECT group_concat(FSNAPID) FROM T_BF_SNAP_BILLINFO"));
            // Once the upgrade has succeeded, its button reads 确定 and a second click closes the
            // form.
            Assert.Contains("close: kd_BusinessFlow_DataUpgrade", Start.Play("click FbtnUpgrade"));
        }

        [Fact]
        public void CancelAfterAFailedRunThenUpgradeWithNothingToDoSaysSo()
        {
            Start.Reset();
            // Cancel is disabled before any run. With nothing to upgrade, the progress bar stays
            // hidden at zero.
            List<string> lines = Start.Play("open kd_BusinessFlow_DataUpgrade", "click FbtnCancel", "click FbtnUpgrade", "show", "close");
            Assert.Contains("disabled: FbtnCancel", lines);
            Assert.Contains("control FUpgradeInfo: value=没有需要升级的数据！", lines);
            Assert.Contains("control FUpgradeProgress: hidden value=0", lines);
            // Renaming the bill-info table makes the upgrade of snapshot a fail. The error is
            // shown, the info line reports 0% done and invites another run, and cancel ends up
            // disabled.
            lines = Start.Play("sql INSERT INTO T_BF_INSTANCESNAP (FID, FUPGRADED) VALUES ('a', 0)", "sql ALTER TABLE T_BF_SNAP_BILLINFO RENAME TO T_OFF",
                "open kd_BusinessFlow_DataUpgrade", "click FbtnUpgrade", "click FbtnCancel", "show");
            Assert.Contains("message(Error): SQLite Error 1: 'no such table: T_BF_SNAP_BILLINFO'.", lines);
            Assert.Contains("control FUpgradeInfo: value=  已完成0%的数据升级，如需继续，可再次按升级按钮。", lines);
            Assert.Contains("control FbtnCancel: disabled text=取消", lines);
        }
    }
}
