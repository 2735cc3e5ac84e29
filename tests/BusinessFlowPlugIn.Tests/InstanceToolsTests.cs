/*
 * Tests for the business-flow instance tools, driven through a scripted host that plays text
 * commands and writes its reactions as text lines. Each test calls Fresh, which resets the host,
 * registers an order form and a delivery-notice form, plays seed lines that insert SQL rows and
 * open a tool, and then plays the commands under test. Later Start.Play calls continue the same
 * session, so open forms and database rows carry over from one call to the next. Assertions read
 * the emitted lines, often through Value, and read tables directly through Scalar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core;
using Kingdee.BOS.Host;
using Xunit;

namespace BusinessFlowPlugIn.Tests
{
    /// <summary>Jobs 38–58: the instance list, the data monitor, the data query, relation query and repair tools.</summary>
    public class InstanceToolsTests
    {
        /// <summary>
        /// Format template for one bill form: {0} is the form id, {1} its name, {2} the head table
        /// and {3} extra text spliced into the entry object. Doubled braces are literal braces
        /// under string.Format. The entry table is {2} plus ENTRY, so "T_SO" yields "T_SOENTRY",
        /// which matches the CREATE TABLE lines in Bills.
        /// </summary>
        private const string Bill = @"{{ ""id"": ""{0}"", ""name"": ""{1}"", ""kind"": ""bill"", ""table"": ""{2}"", ""pk"": ""FID"", ""billNoField"": ""FBillNo"",
            ""fields"": [ {{ ""key"": ""FBillNo"" }} ],
            ""entries"": [ {{ ""key"": ""FEntity"", ""table"": ""{2}ENTRY"", ""pk"": ""FEntryID"", ""fields"": [ {{ ""key"": ""FQty"", ""type"": ""decimal"" }} ]{3} }} ] }}";

        /// <summary>
        /// Passed as argument {3} rather than used as a format string, so its braces stay single.
        /// It gives the delivery-notice entry a link sub-entry over T_DNENTRY_LK whose FSTABLENAME
        /// and FSID columns hold the seeded link row (1, 2000, 'SOE', 1000).
        /// </summary>
        private const string Link = @", ""subEntries"": [ { ""key"": ""FEntity_Link"", ""link"": true, ""table"": ""T_DNENTRY_LK"", ""pk"": ""FLinkId"", ""fields"": [
            { ""key"": ""FEntity_Link_FSTableName"", ""column"": ""FSTABLENAME"", ""property"": ""STableName"" },
            { ""key"": ""FEntity_Link_FSId"", ""type"": ""integer"", ""column"": ""FSID"", ""property"": ""SID"" } ] } ]";

        /// <summary>
        /// Flow P1 has versions V1, V2 and V3, with V3 at status '1', and flow P2 has V9. I3 has a
        /// blank flow id, I4 points at VGONE, which has no version row, and I5 has status 'C'. Only
        /// I1 has a complete time, and it owns route R1 and amount A1. I2 owns route R2.
        /// </summary>
        private static readonly string[] Versions =
        {
            "sql INSERT INTO T_BF_PROCDEF (FID, FNUMBER, FNAME, FENABLESTATUS) VALUES ('P1', 'BF001', '销售流程', '0'), ('P2', 'BF002', '采购流程', '0')",
            "sql INSERT INTO T_BF_DEFVERSION (FID, FPROCDEFID, FNAME, FNVERSION, FSTATUS) VALUES ('V1', 'P1', '销售流程', '1', '0'), ('V2', 'P1', '销售流程', '2', '0'), ('V3', 'P1', '销售流程', '3', '1'), ('V9', 'P2', '采购流程', '1', '0')",
            "sql INSERT INTO T_BF_INSTANCE (FINSTANCEID, FFLOWID, FMASTERID, FSTATUS, FSTARTTIME, FCOMPLETETIME) VALUES ('I1', 'V1', 'I1', 'A', '2024-05-01', '2024-05-09'), ('I2', 'V1', 'I2', 'A', '2024-05-03', NULL), ('I3', ' ', 'I3', 'A', '2024-05-04', NULL), ('I4', 'VGONE', 'I4', 'A', '2024-05-02', NULL), ('I5', 'V1', 'I5', 'C', '2024-05-05', NULL)",
            "sql INSERT INTO T_BF_INSTANCEENTRY (FROUTEID, FINSTANCEID) VALUES ('R1', 'I1'), ('R2', 'I2'); INSERT INTO T_BF_INSTANCEAMOUNT (FDETAILID, FROUTEID) VALUES ('A1', 'R1')"
        };

        /// <summary>An order (SO: head 100 SO001 / 101 SO002, entry 1000) pushed to a delivery notice (DN: head 200 DN001, entry 2000 linked to order entry 1000).</summary>
        private static readonly string[] Bills =
        {
            "sql CREATE TABLE T_SO (FID INTEGER PRIMARY KEY, FBILLNO TEXT); CREATE TABLE T_SOENTRY (FENTRYID INTEGER PRIMARY KEY, FID INTEGER, FQTY REAL)",
            "sql CREATE TABLE T_DN (FID INTEGER PRIMARY KEY, FBILLNO TEXT); CREATE TABLE T_DNENTRY (FENTRYID INTEGER PRIMARY KEY, FID INTEGER, FQTY REAL); CREATE TABLE T_DNENTRY_LK (FLINKID INTEGER PRIMARY KEY, FENTRYID INTEGER, FSTABLENAME TEXT, FSID INTEGER)",
            "sql INSERT INTO T_SO VALUES (100, 'SO001'), (101, 'SO002'); INSERT INTO T_SOENTRY VALUES (1000, 100, 10); INSERT INTO T_DN VALUES (200, 'DN001'); INSERT INTO T_DNENTRY VALUES (2000, 200, 5); INSERT INTO T_DNENTRY_LK VALUES (1, 2000, 'SOE', 1000)",
            "sql INSERT INTO T_BF_TABLEDEFINE (FTABLEID, FTABLENUMBER, FFORMID, FENTITYKEY, FTABLENAME) VALUES (1, 'SO', 'TST_SO', 'FBillHead', 'T_SO'), (2, 'SOE', 'TST_SO', 'FEntity', 'T_SOENTRY'), (3, 'DN', 'TST_DN', 'FBillHead', 'T_DN'), (4, 'DNE', 'TST_DN', 'FEntity', 'T_DNENTRY')",
            "sql INSERT INTO T_BF_INSTANCE (FINSTANCEID, FFLOWID, FMASTERID) VALUES ('I1', 'V1', 'I1')",
            "sql INSERT INTO T_BF_INSTANCEENTRY (FROUTEID, FINSTANCEID, FSTABLENAME, FSTABLEID, FSID, FTTABLENAME, FTTABLEID, FTID, FFIRSTNODE, FCREATETIME) VALUES ('R1', 'I1', 'T_SO', 'SO', 100, 'T_DN', 'DN', 200, 1, '2024-05-02 08:00:00')",
            "sql INSERT INTO T_BF_INSTANCESNAP (FID, FXMLBODY) VALUES ('TST_DN,FEntity_Link,200', '<Snap/>'); INSERT INTO T_BF_INSTANCESNAPHIS (FID, FXMLBODY) VALUES ('TST_DN,FEntity_Link,201', ' ')",
            "open BF_DataQueryTools"
        };

        /// <summary>
        /// Only the output of the lines argument is returned; whatever the seed prints is
        /// discarded.
        /// </summary>
        private static List<string> Fresh(string[] seed, params string[] lines)
        {
            Start.Reset();
            // Both forms are registered after the reset and before any seed line runs. The
            // delivery notice alone gets the Link sub-entry, so only TST_DN has relation and
            // snapshot data.
            Start.AddForms("bf-instance-forms", string.Format(Bill, "TST_SO", "销售订单", "T_SO", ""), string.Format(Bill, "TST_DN", "发货通知单", "T_DN", Link));
            Start.Play(seed);
            return Start.Play(lines);
        }

        /// <summary>Plays lines that may fail (a refused value gives an "error:" line).</summary>
        private static List<string> Try(params string[] lines)
        {
            // Remembers how many output lines exist, plays each line with its own ScriptPlayer,
            // and returns only the lines added after that point.
            int from = HostOutput.Lines.Count;
            foreach (string line in lines) new ScriptPlayer().Play(line);
            return HostOutput.Lines.Skip(from).ToList();
        }

        private static string Value(List<string> lines, string key)
        {
            // Takes the last matching line, so a key shown several times yields its latest value.
            // The offset skips "value " (6 chars), the key and "=" (1 char). For "value
            // FBillID=101" it skips 7 + 7 = 14 chars and returns "101". It throws when no such
            // line exists.
            return lines.Last(l => l.StartsWith("value " + key + "=", StringComparison.Ordinal)).Substring(key.Length + 7);
        }

        private static object Scalar(string sql)
        {
            // Returns the first column of the first row as an object. For that reason the
            // assertions compare counts against long literals such as 2L, because a boxed int
            // would not equal them.
            return HostDatabase.ExecuteScalar(sql);
        }

        [Fact]
        public void InstanceListIsNewestFirstWithoutFreeFlowsAndLabelsAMissingFlow()
        {
            // Output is newest start time first: I5 (05-05), I2 (05-03), I4 (05-02), I1 (05-01).
            // I3, whose flow id is blank, is left out.
            List<string> lines = Fresh(Versions, "open BF_Instance");
            // Splitting "row I5: ..." on space and colon leaves the instance id at index 1.
            Assert.Equal(new[] { "I5", "I2", "I4", "I1" }, lines.Where(l => l.StartsWith("row ")).Select(l => l.Split(' ', ':')[1]));
            Assert.Contains(lines, l => l.StartsWith("row I4: FFlowId.FName=自由流程;"));
            Assert.Contains(lines, l => l.StartsWith("row I1: FFlowId.FName=销售流程;"));
        }

        [Fact]
        public void ChangeVersionRefusesWhatItChecks()
        {
            // Each press of tbChangeVersion meets one check. There is first no selection, then a
            // row deleted after it was selected, then a flow id blanked to free flow, then I5 at
            // status 'C', then I4 whose version row is missing.
            List<string> lines = Fresh(Versions, "open BF_Instance", "bar tbChangeVersion", "select I2", "sql DELETE FROM T_BF_INSTANCE WHERE FINSTANCEID = 'I2'", "bar tbChangeVersion",
                "select I1", "sql UPDATE T_BF_INSTANCE SET FFLOWID = ' ' WHERE FINSTANCEID = 'I1'", "bar tbChangeVersion",
                "select I5", "bar tbChangeVersion", "select I4", "bar tbChangeVersion");
            Assert.Equal(new[] { "请选择要切换新版本的业务流程实例！", "流程实例数据已经不存在！", "自由流程，不支持切换版本！", "流程实例已切换版本！", "历史流程图，已经不存在了，不能判断其是否有新版本！" },
                lines.Where(l => l.StartsWith("message(Notice): ")).Select(l => l.Substring(17)));
        }

        [Fact]
        public void ChangeVersionChoosesAnotherVersionOfTheSameFlowAndMovesTheInstances()
        {
            // Answering no to the confirmation must stop before the version chooser form opens.
            List<string> lines = Fresh(Versions, "open BF_Instance", "select I1 I2", "bar tbChangeVersion", "answer no");
            Assert.DoesNotContain(lines, l => l.StartsWith("form shown"));
            lines = Start.Play("bar tbChangeVersion", "answer yes", "show", "click FbtnOK", "f7 FNewFlowId");
            // The chooser receives the current version V1 of flow P1. Pressing OK before picking a
            // version gives a notice instead of closing.
            Assert.Contains("form shown: BF_ChooseNewFlowVersion {OldFlowId=V1, OldFlowName=销售流程, OldFlowVersion=1, ProcDefId=P1}", lines);
            Assert.Contains("value FOldVersionName=销售流程", lines);
            Assert.Contains("value FOldVersion=1", lines);
            Assert.Contains("message(Notice): 请选择新版本", lines);
            // Only V2 is offered: V1 is the current version, V3 has status '1' and V9 belongs to
            // flow P2.
            Assert.Equal("row V2", lines.Single(l => l.StartsWith("row ")).Split(':')[0]);
            lines = Start.Play("pick FNewFlowId V2", "click FbtnOK");
            Assert.Equal(new[] { "return: V2", "close: BF_ChooseNewFlowVersion", "form shown: BOS_BatchTips {results=2}", "result: I1 流程实例I1已切换到新版本V2 (success)",
                "result: I2 流程实例I2已切换到新版本V2 (success)", "log: 业务流程“销售流程”版本切换成功" }, lines);
            // Both selected instances now point at V2 and carry status 'C', which is the status
            // the change-version check later refuses.
            Assert.Equal(2L, Scalar("SELECT count(1) FROM T_BF_INSTANCE WHERE FFLOWID = 'V2' AND FSTATUS = 'C'"));
        }

        [Fact]
        public void ViewFlowChartPassesTheFlowsOfTheChosenInstances()
        {
            // The refusal sequence mirrors the version change: no selection, then a deleted row,
            // then a row blanked to free flow. The final mixed selection I1 I2 I5 raises no
            // notice.
            List<string> lines = Fresh(Versions, "open BF_Instance", "bar tbViewFlowChat", "select I4", "sql DELETE FROM T_BF_INSTANCE WHERE FINSTANCEID = 'I4'", "bar tbViewFlowChat",
                "select I5", "sql UPDATE T_BF_INSTANCE SET FFLOWID = ' ' WHERE FINSTANCEID = 'I5'", "bar tbViewFlowChat", "select I1 I2 I5", "bar tbViewFlowChat", "show");
            Assert.Equal(new[] { "请选择要查看流程图的业务流程实例！", "流程实例数据已经不存在！", "您选择的是自由流程的实例，没有对应业务流程图！" },
                lines.Where(l => l.StartsWith("message(Notice): ")).Select(l => l.Substring(17)));
            Assert.Contains("form shown: BOS_TrackResultForm {}", lines);
            // The session parameter holds V1 once for I1 and I2. I5, now a free flow, is dropped
            // from both the flow ids and the instances.
            Assert.Contains(lines, l => l.StartsWith("session ViewBusinessFlowParameter={\"FlowIds\":[\"V1\"],\"Instances\":[{\"Id\":\"I1\"") && l.Contains("{\"Id\":\"I2\"") && !l.Contains("I5"));
        }

        [Fact]
        public void ArchiveMovesEndedInstancesAfterYesOnly()
        {
            // Answering no must leave the history table empty.
            Fresh(Versions, "open BF_Instance", "bar tbBackUp", "answer no");
            Assert.Equal(0L, Scalar("SELECT count(1) FROM T_BF_INSTANCEHIS"));
            List<string> lines = Start.Play("bar tbBackUp", "answer yes");
            // The first two output lines are not checked; the progress form, log line and final
            // notice must follow in that order.
            Assert.Equal(new[] { "form shown: BOS_ProcessForm {caption=正在进行数据归档}", "log: 数据归档完成", "message(Notice): 数据归档执行完毕！" }, lines.Skip(2));
            // I1 is the only instance with a complete time. It moves with its route R1 and amount
            // A1 into the history tables and gets a backup time.
            Assert.Equal("I1 R1 A1", Scalar("SELECT h.FINSTANCEID || ' ' || e.FROUTEID || ' ' || a.FDETAILID FROM T_BF_INSTANCEHIS h, T_BF_INSTANCEENTRYHIS e, T_BF_INSTANCEAMOUNTHIS a WHERE h.FBACKUPTIME IS NOT NULL"));
            Assert.Equal(0L, Scalar("SELECT count(1) FROM T_BF_INSTANCE WHERE FINSTANCEID = 'I1'"));
        }

        [Fact]
        public void UpgradeGateToolsAndTheMenuItemOnThe21stCommitForm()
        {
            Fresh(Versions, "open BF_Instance");
            // The first twenty CommitForm events add nothing. The menu item appears only on the
            // twenty-first.
            Assert.Empty(Start.Play(Enumerable.Repeat("event CommitForm", 20).ToArray()));
            Assert.Equal(new[] { "menu item added: tbBFDataQuery 业务流数据查询 (next to tbExit)" }, Start.Play("event CommitForm"));
            List<string> lines = Start.Play("show", "bar btnUpgrade", "bar tbMonitor", "close", "bar tbBFDataQuery", "close");
            // Without the upgrade environment setting the upgrade button is disabled. Monitor and
            // data query still open their forms.
            Assert.Contains("control btnUpgrade: disabled text=数据升级", lines);
            Assert.Contains("bar item disabled: btnUpgrade", lines);
            Assert.Contains("opened: BF_DataMonitor", lines);
            Assert.Contains("opened: BF_DataQueryTools", lines);
            Environment.SetEnvironmentVariable(KDConfiguration.BFDataUpgradeSetting, "1");
            try
            {
                // With BFDataUpgradeSetting set to "1", the same button opens the upgrade form.
                Assert.Contains("form shown: kd_BusinessFlow_DataUpgrade {}", Start.Play("open BF_Instance", "bar btnUpgrade"));
            }
            finally
            {
                // The variable is process-wide, so it is cleared in finally to leave it unset even
                // when the assertion fails.
                Environment.SetEnvironmentVariable(KDConfiguration.BFDataUpgradeSetting, null);
            }
        }

        [Fact]
        public void MonitorShowsTheSummaryAndTheChartsFor7And30Days()
        {
            // Dates are relative to SQLite's date('now'), which is UTC. The day helper below
            // therefore also uses DateTime.UtcNow.
            List<string> lines = Fresh(new[]
            {
                "sql INSERT INTO T_BF_INSTANCE (FINSTANCEID, FSTARTTIME) VALUES ('I1', date('now', '-2 days')), ('I2', date('now', '-2 days')), ('I3', date('now', '-20 days'))",
                "sql INSERT INTO T_BF_INSTANCEENTRY (FROUTEID, FINSTANCEID) VALUES ('R1', 'I1'), ('R2', 'I1'), ('R3', 'I2'), ('R4', 'I3')",
                "sql INSERT INTO T_BF_INSTANCEHIS (FINSTANCEID, FBACKUPTIME) VALUES ('H1', date('now', '-1 days')); INSERT INTO T_BF_INSTANCEENTRYHIS (FROUTEID, FINSTANCEID) VALUES ('RH', 'H1')"
            }, "open BF_DataMonitor", "show", "click FBackupInstance", "set FDayInteger 30", "click FNewInstance");
            // day(2) gives the UTC date two days ago as yyyy-MM-dd, the format the chart labels
            // use.
            Func<int, string> day = n => DateTime.UtcNow.Date.AddDays(-n).ToString("yyyy-MM-dd");
            // There are three live instances (I1, I2, I3) and one history instance (H1).
            Assert.StartsWith("当前流程数量3行，历史流程数量1行", Value(lines, "FInstanceInfo"));
            Assert.Contains("chart FInstanceChart 最近7天新增流程实例: 实例数量 " + day(2) + "=2", lines);
            // I1 and I2 both start two days ago; their routes R1, R2 and R3 give 3 entries for
            // that day.
            Assert.Contains("chart FInstanceChart 最近7天新增流程实例: 分录数量 " + day(2) + "=3", lines);
            Assert.Contains("chart FInstanceChart 最近7天归档流程实例: 实例数量 " + day(1) + "=1", lines);
            // The 30-day chart adds I3 from twenty days ago and lists the older day first.
            Assert.Contains("chart FInstanceChart 最近30天新增流程实例: 实例数量 " + day(20) + "=1, " + day(2) + "=2", lines);
        }

        [Fact]
        public void StatisticsCountTheInstanceTables()
        {
            // Archiving first moves I1, R1 and A1 to history, so the statistics reflect both
            // sides.
            List<string> lines = Fresh(Versions, "open BF_Instance", "bar tbBackUp", "answer yes", "close", "open BF_DataQueryTools", "show", "bar tbInstanceStat", "show");
            Assert.Contains("control FInstanceStatPanel: hidden", lines);
            // Live instances are I2 to I5 (4), and the only live route is R2 (1). No live amounts
            // remain, and history has one each of instance, route and amount.
            Assert.Equal(new[] { "4", "1", "1", "0", "1", "1", "1" }, new[] { "FInstanceCount", "FInstanceEntryCount", "FInstanceNodeCount", "FInstanceAmountCount", "FInstanceHisCount", "FInstanceEntryHisCount", "FInstanceAmountHisCount" }.Select(k => Value(lines, k)));
        }

        [Fact]
        public void ChoosingAnObjectLooksABillUpByItsNumber()
        {
            // F7 on the bill number before an object is chosen is refused. Once chosen, the typed
            // "002" becomes a like filter, and the picked row 101 fills both id and number.
            List<string> lines = Fresh(Bills, "f7 FBillNO", "pick FObjectType TST_SO", "set FBillNO 002", "f7 FBillNO", "select 101", "dblclick", "show");
            Assert.Equal("message(Error): 请先选择业务对象！", lines[0]);
            Assert.Contains("form shown: TST_SO {filter=FBillNo like '%002%'}", lines);
            Assert.Contains("return: [101 SO002]", lines);
            Assert.Equal("101", Value(lines, "FBillID"));
            Assert.Equal("SO002", Value(lines, "FBillNO"));
        }

        [Fact]
        public void LoadBillDataShowsTheBillAsJson()
        {
            List<string> lines = Fresh(Bills, "pick FObjectType TST_SO", "click FLoadBillData", "show", "set FBillID 100", "click FLoadBillData", "show", "set FBillID 109", "click FLoadBillData", "show");
            // Only the output produced before FBillID is set to 100 is searched here, so this
            // checks the first show, where no bill is loaded.
            Assert.Equal("null", Value(lines.Take(lines.FindIndex(l => l.StartsWith("value FBillID=100"))).ToList(), "FQueryDataInfo"));
            Assert.Contains("\"FBillNo\": \"SO001\"", lines.First(l => l.StartsWith("value FQueryDataInfo={")));
            // Id 109 has no row in T_SO, so the last shown value is the not-found text.
            Assert.Equal("没有找到符合条件的单据数据。", Value(lines, "FQueryDataInfo"));
        }

        [Fact]
        public void SnapshotComesFromTheLiveThenTheHistoryTable()
        {
            // TST_SO has no link sub-entry, so its snapshot query is refused. Picking TST_DN
            // leaves the id empty, which gives the second error. Snapshot keys are form id, link
            // entity key and bill id joined by commas.
            List<string> lines = Fresh(Bills, "pick FObjectType TST_SO", "set FBillID 100", "click FQuerySnap", "pick FObjectType TST_DN", "click FQuerySnap", "set FBillID 200", "click FQuerySnap", "show",
                "set FBillID 202", "click FQuerySnap", "set FBillID 201", "click FQuerySnap", "show");
            Assert.Equal(new[] { "业务对象没有关联关系配置。", "单据内码不能为空。", "该单据没有反写快照。" }, lines.Where(l => l.StartsWith("message(Error)")).Select(l => l.Substring(16)));
            // Id 200 matches 'TST_DN,FEntity_Link,200' in the live snapshot table. Id 202 matches
            // neither table and gives the third error.
            Assert.Equal("<Snap/>", Value(lines.Take(lines.FindIndex(l => l.StartsWith("value FBillID=201"))).ToList(), "FQueryDataInfo"));
            // Id 201 is found only in the history table, whose body is blank, so the empty-content
            // text is shown.
            Assert.Equal("快照内容为空，可能是数据已经被压缩转存。", Value(lines, "FQueryDataInfo"));
        }

        [Fact]
        public void CompressAndDecompressRefuseEmptyAndNonBase64Text()
        {
            // Compress and decompress both refuse empty text. Text that is not Base64 is refused
            // by decompress.
            List<string> lines = Fresh(new[] { "open BF_DataQueryTools" }, "click FCompress", "click FDecompress", "set FQueryDataInfo \"业务流程 I1\"", "click FCompress", "show", "click FDecompress", "show",
                "set FQueryDataInfo \"not base64!\"", "click FDecompress");
            Assert.Equal(new[] { "压缩数据内容为空。", "解压数据内容为空。", "数据格式不合法，不能解压。" }, lines.Where(l => l.StartsWith("message(Error)")).Select(l => l.Substring(16)));
            // "H4sI" is how a GZip stream's header bytes appear in Base64. Decompressing the
            // result restores the original text.
            Assert.StartsWith("H4sI", lines.First(l => l.StartsWith("value FQueryDataInfo=")).Substring(21));
            Assert.Equal("业务流程 I1", Value(lines, "FQueryDataInfo"));
        }

        [Fact]
        public void FormatXmlAndJsonRefuseEmptyText()
        {
            List<string> lines = Fresh(new[] { "open BF_DataQueryTools" }, "click FFormatXML", "click FFormatJSON", "set FQueryDataInfo \"<?xml version='1.0'?><a><b>1</b></a>\"", "click FFormatXML", "show",
                "set FQueryDataInfo {'a':[1]}", "click FFormatJSON", "show");
            Assert.Equal(2, lines.Count(l => l == "message(Error): 格式化数据内容为空。"));
            // XML is re-indented by two spaces with double-quoted attributes. Carriage returns are
            // stripped so the check holds for either newline style.
            Assert.Contains("value FQueryDataInfo=<?xml version=\"1.0\"?>\n<a>\n  <b>1</b>\n</a>", lines.Select(l => l.Replace("\r", "")));
            // JSON, even with single quotes in the input, comes back with four-space indents and
            // double quotes.
            Assert.Equal("{\n    \"a\": [\n        1\n    ]\n}", Value(lines, "FQueryDataInfo").Replace("\r", ""));
        }

        [Fact]
        public void TrackerRowsOfABill()
        {
            // Tracker output needs a bill id. Each route row is printed with fields separated by a
            // comma and two spaces, and FFIRSTNODE 1 is shown as True.
            List<string> lines = Fresh(Bills, "pick FObjectType TST_SO", "click FGetInstanceTracker", "set FBillID 100", "click FGetInstanceTracker", "show");
            Assert.Equal("message(Error): 单据内码不能为空。", lines[0]);
            Assert.StartsWith("关联的业务流程实例：I1", Value(lines, "FQueryDataInfo"));
            Assert.Contains("R1,  I1,  T_SO,  100,  T_DN,  200,  True,", Value(lines, "FQueryDataInfo"));
        }

        [Fact]
        public void RelationQueryListsTargetsAndOpensATargetListInItsTab()
        {
            // The extra route R2 links SO 100 to SO 101, so the source bill has targets in two
            // forms.
            List<string> lines = Fresh(Bills.Concat(new[] { "sql INSERT INTO T_BF_INSTANCEENTRY (FROUTEID, FINSTANCEID, FSTABLENAME, FSTABLEID, FSID, FTTABLENAME, FTTABLEID, FTID) VALUES ('R2', 'I1', 'T_SO', 'SO', 100, 'T_SO', 'SO', 101)" }).ToArray(),
                "pick FObjectType TST_SO", "click FRelationQuery", "set FBillID 100", "set FBillNO SO001", "click FRelationQuery", "show", "bar TST_DN", "bar TST_DN");
            Assert.Equal("message(Error): 单据内码不能为空。", lines[0]);
            Assert.Contains("form shown: BF_RelationQuery {BillFormId=TST_SO, BillId=100, BillNo=SO001}", lines);
            Assert.Contains("menu item added: TST_DN 发货通知单（1） (next to tbRefresh)", lines);
            Assert.Contains("  0: FBillId=100; FBillNO=SO001", lines);
            Assert.Contains("form shown: TST_DN {filter=FBillHead_FID IN (200)}", lines);
            // The first TST_DN press opens the list filtered to bill 200 on tab page 0. The second
            // press only reselects that page.
            Assert.Equal(new[] { "row 200: FBillNo=DN001", "tab FBillTab: page 0", "tab FBillTab: page 0" }, lines.Skip(lines.Count - 3));
            lines = Start.Play("bar TST_SO", "close TST_DN", "bar TST_SO", "bar TST_DN");
            // The SO list opens as page 1. Once the DN tab is closed, SO becomes page 0, and
            // reopening DN shows its list again as page 1.
            Assert.Equal(new[] { "tab FBillTab: page 1", "close: TST_DN", "tab FBillTab: page 0", "form shown: TST_DN {filter=FBillHead_FID IN (200)}", "tab FBillTab: page 1" },
                lines.Where(l => l.StartsWith("tab ") || l.StartsWith("close: ") || l.StartsWith("form shown: TST_DN")));
            lines = Start.Play("close", "show");
            // After the relation form closes, the query tools show each target form with its
            // count, followed by an indented line per target bill.
            Assert.Contains("TST_DN（1）" + Environment.NewLine + "    FBillHead_200_Cur", Value(lines, "FQueryDataInfo"));
        }

        [Fact]
        public void ArchiveFilesAreReadAndCompared()
        {
            // Seeds use the helper's own Compress so the archive rows are stored in the format the
            // tool reads back.
            Func<string, string> pack = Kingdee.BOS.Business.BusinessFlowPlugIn.Instances.DataQueryToolsHelper.Compress;
            List<string> lines = Fresh(new[]
            {
                "sql INSERT INTO T_BF_ARCHIVEFILE (FID, FCONTENT) VALUES (1, '" + pack("[{\"FINSTANCEID\":\"I1\"},{\"FINSTANCEID\":\"I7\"}]") + "'), (2, '" + pack("{\"rows\":[{\"FINSTANCEID\":\"I7\"}]}") + "'), (3, '" + pack("[]") + "')",
                "open BF_DataQueryTools"
            }, "set FFileId1 1", "click FGetArchiveFile1", "show", "set FFileId2 9", "click FGetArchiveFile2", "show", "set FFileId2 2", "click FQuerySameInst", "show", "set FFileId2 3", "click FQuerySameInst", "show");
            // Only value lines for FQueryDataInfo are kept, in output order, one per show.
            List<string> results = lines.Where(l => l.StartsWith("value FQueryDataInfo=")).Select(l => l.Substring(21)).ToList();
            // File 1 is shown decompressed, and file 9 has no row. File 2 nests its rows under
            // "rows" and shares I7 with file 1. File 3 is an empty array, so nothing is shared.
            Assert.Equal(new[] { "[{\"FINSTANCEID\":\"I1\"},{\"FINSTANCEID\":\"I7\"}]", "没有找到对应的归档文件。", "I7", "没有发现重复的流程实例。" }, results);
        }

        [Fact]
        public void InstancesById()
        {
            // An empty id list gets an Advise message. I9 alone finds nothing. In "I9,I1" the
            // unknown I9 does not stop I1's route R1 from being listed under a RouteId header.
            List<string> lines = Fresh(Bills, "click FQueryInstance", "set FInstanceIds I9", "click FQueryInstance", "show", "set FInstanceIds I9,I1", "click FQueryInstance", "show");
            Assert.Equal("message(Advise): 请输入流程实例内码。", lines[0]);
            Assert.Contains("value FQueryDataInfo=没有对应流程实例数据，或者流程实例已归档到文件。", lines);
            Assert.StartsWith("RouteId", Value(lines, "FQueryDataInfo"));
            Assert.Contains("R1,  I1,  T_SO,  100,", Value(lines, "FQueryDataInfo"));
        }

        [Fact]
        public void MonitorDataByItem()
        {
            // Setting the id is enough to run the lookup, with no button press. The stored JSON is
            // re-indented with Environment.NewLine. An id with no row gives the not-found text.
            List<string> lines = Fresh(new[] { "sql INSERT INTO T_BF_MONITORDATA (FID, FMONITORDATA) VALUES (1001, '{\"moved\":3}')", "open BF_DataQueryTools" },
                "set FDataMonitorId 1001", "show", "set FDataMonitorId 1002", "show");
            Assert.Contains("value FQueryDataInfo={" + Environment.NewLine + "    \"moved\": 3" + Environment.NewLine + "}", lines);
            Assert.Equal("没有查询到对应的监控数据。", Value(lines, "FQueryDataInfo"));
        }

        [Fact]
        public void RedundantNodesAnalysedExportedAndClearedOnlyOnceEnabled()
        {
            // R8 belongs to the missing instance IGONE. A8 hangs off R8 and A9 off a route that
            // has no row, while R1 and A1 belong to the existing I1.
            List<string> lines = Fresh(new[]
            {
                "sql INSERT INTO T_BF_INSTANCE (FINSTANCEID) VALUES ('I1'); INSERT INTO T_BF_INSTANCEENTRY (FROUTEID, FINSTANCEID) VALUES ('R1', 'I1'), ('R8', 'IGONE')",
                "sql INSERT INTO T_BF_INSTANCEAMOUNT (FDETAILID, FROUTEID) VALUES ('A1', 'R1'), ('A8', 'R8'), ('A9', 'RGONE')", "open BF_DataQueryTools"
            }, "set FPrivateComboCleanUp Analysis", "show", "set FPrivateComboCleanUp ExportCleanUpSql", "show");
            // Analysis lists one redundant route and two redundant amounts, each list preceded by
            // its count, with CRLF line breaks.
            Assert.Contains("IdsCnt:1\r\n'R8'", lines.First(l => l.StartsWith("value FQueryDataInfo=")));
            Assert.Contains("IdsCnt:2\r\n'A8','A9'", lines.First(l => l.StartsWith("value FQueryDataInfo=")));
            Assert.Contains("DELETE FROM t_BF_InstanceAmount\r\nWHERE FDETAILID in ('A8','A9');", Value(lines, "FQueryDataInfo"));
            // The clear-up choice is absent from the combo items until tbEnableClearUpExecute is
            // pressed.
            Assert.DoesNotContain("ClearUp:", lines.First(l => l.StartsWith("control FPrivateComboCleanUp: items=")));
            lines = Start.Play("bar tbEnableClearUpExecute", "set FPrivateComboCleanUp ClearUp", "show");
            Assert.Contains(lines, l => l.StartsWith("control FPrivateComboCleanUp: items=") && l.EndsWith(",ClearUp:冗余节点清理"));
            // Clearing reports two affected rows, and only R1 and A1 remain in the live tables.
            Assert.Contains("--AffectCnt:2", Value(lines, "FQueryDataInfo"));
            Assert.Equal("R1 A1", Scalar("SELECT group_concat(FROUTEID) || ' ' || (SELECT group_concat(FDETAILID) FROM T_BF_INSTANCEAMOUNT) FROM T_BF_INSTANCEENTRY"));
        }

        /// <summary>
        /// Live I2 and I3 point at master M1, which exists only in history with route RM1. History
        /// I5 points at M5, which has no row anywhere, and I6 at M6, which is only in the backup
        /// table. I1 and M1 are their own masters.
        /// </summary>
        private static readonly string[] Orphans =
        {
            "sql INSERT INTO T_BF_INSTANCE (FINSTANCEID, FMASTERID) VALUES ('I1', 'I1'), ('I2', 'M1'), ('I3', 'M1')",
            "sql INSERT INTO T_BF_INSTANCEHIS (FINSTANCEID, FMASTERID) VALUES ('M1', 'M1'), ('I5', 'M5'), ('I6', 'M6'); INSERT INTO T_BF_INSTANCEENTRYHIS (FROUTEID, FINSTANCEID) VALUES ('RM1', 'M1')",
            "sql INSERT INTO T_BF_INSTBACKUP (FINSTANCEID, FMASTERID) VALUES ('M6', 'M6')", "open BF_DataRepairTools"
        };

        [Fact]
        public void ScanListsInstancesWhoseMasterIsMissing()
        {
            List<string> lines = Fresh(Orphans, "click FBtnScan", "show");
            // I2, I3, I5 and I6 are counted, one per instance whose master is not live.
            Assert.Equal("4", Value(lines, "FErrorNum"));
            Assert.All(new[] { "I2    |    M1", "I3    |    M1", "I5    |    M5", "I6    |    M6" }, row => Assert.Contains(row, Value(lines, "FInfo")));
            // With no instance rows at all, the scan ends with a notice that nothing needs
            // activating.
            lines = Fresh(new[] { "open BF_DataRepairTools" }, "click FBtnScan");
            Assert.Contains("message(Notice): 扫描结束。没有需要激活的数据。", lines);
        }

        [Fact]
        public void ActivateOneAndAllBringTheMasterBack()
        {
            // Both repair buttons need a prior scan. Repair One also needs a master id that
            // appears in the scan results.
            List<string> lines = Fresh(Orphans, "click FRepairOne", "click FRepairAll", "click FBtnScan", "click FRepairOne", "set FMasterId MX", "click FRepairOne", "set FMasterId M1", "click FRepairOne", "show");
            Assert.Equal(new[] { "请先执行扫描!", "请先执行扫描!", "请输入MasterId!", "输入的MasterId不在扫描结果的中!" }, lines.Where(l => l.StartsWith("message(Error)")).Select(l => l.Substring(16)));
            Assert.Contains("MasterId=M1的数据激活成功！", Value(lines, "FInfo"));
            // Activating M1 brings it back into the live table together with its route RM1.
            Assert.Equal("M1 RM1", Scalar("SELECT i.FINSTANCEID || ' ' || e.FROUTEID FROM T_BF_INSTANCE i JOIN T_BF_INSTANCEENTRY e ON e.FINSTANCEID = i.FINSTANCEID"));
            lines = Start.Play("click FRepairAll", "answer no", "click FRepairAll", "answer yes", "show");
            // Repair All stops at M5, which has no row to activate, and reports it. M6 stays in
            // history.
            Assert.Contains("数据激活出现异常！错误信息:没有找到可激活的主实例：M5", Value(lines, "FInfo"));
            Assert.Equal("M6", Scalar("SELECT FINSTANCEID FROM T_BF_INSTANCEHIS WHERE FINSTANCEID LIKE 'M%'"));
            // Without I5, no scanned master lacks a source, so Repair All succeeds in full.
            lines = Fresh(Orphans, "sql DELETE FROM T_BF_INSTANCEHIS WHERE FINSTANCEID = 'I5'", "click FBtnScan", "click FRepairAll", "answer yes", "show");
            Assert.Contains("数据全部激活成功！", Value(lines, "FInfo"));
        }

        [Fact]
        public void MoveBackBringsABillsInstanceFromBackup()
        {
            // The bill seeds are used without their final open line, and the repair tools are
            // opened instead. Backup route RB links order entry 1000 to delivery entry 2000, which
            // belongs to DN001.
            List<string> lines = Fresh(Bills.Take(Bills.Length - 1).Concat(new[]
            {
                "sql INSERT INTO T_BF_INSTBACKUP (FINSTANCEID, FMASTERID) VALUES ('IB', 'IB'); INSERT INTO T_BF_INSTAMOUNTBACKUP (FDETAILID, FROUTEID) VALUES ('AB', 'RB')",
                "sql INSERT INTO T_BF_INSTENTRYBACKUP (FROUTEID, FINSTANCEID, FSTABLEID, FSID, FTTABLEID, FTID) VALUES ('RB', 'IB', 'SOE', 1000, 'DNE', 2000)", "open BF_DataRepairTools"
            }).ToArray(), "click FbtnBack", "pick FMateObject TST_DN", "click FbtnBack", "set FBillNo DN9", "click FbtnBack", "set FBillNo DN001", "click FbtnBack");
            // Moving back needs an object and a bill number, and refuses a number with no bill.
            Assert.Equal(new[] { "message(Error): 业务对象不能为空!", "message(Error): 单据编号不能为空!", "message(Error): 单据编号DN9查询结果为空!", "message(Notice): 单据编号DN001数据回迁成功!" },
                lines.Where(l => l.StartsWith("message")));
            // IB, RB and AB are now live, and the backup instance table is empty.
            Assert.Equal("IB RB AB 0", Scalar("SELECT i.FINSTANCEID || ' ' || e.FROUTEID || ' ' || a.FDETAILID || ' ' || (SELECT count(1) FROM T_BF_INSTBACKUP) FROM T_BF_INSTANCE i, T_BF_INSTANCEENTRY e, T_BF_INSTANCEAMOUNT a WHERE i.FINSTANCEID = 'IB' AND e.FINSTANCEID = 'IB'"));
        }
    }
}
