using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Host;
using Xunit;

namespace BusinessFlowPlugIn.Tests
{
    /// <summary>Jobs 1–14: the flow design centre, publishing, process info, the version list and the publish configuration.</summary>
    public class DesignCentreTests
    {
        /// <summary>
        /// Permission item ids passed to "grant BOS_BFDesigner"; tests that leave a grant out check
        /// the refusal message instead.
        /// </summary>
        private const string Create = "fce8b1aca2144beeb3c6655eaf78bc34", Publish = "b6b7e58530d24f60b556a9e1366f2584", Info = "428637a681aa4b52abbc753a6126f834", Design = "f323992d896745fbaab4a2717c79ce2e";

        /// <summary>
        /// Builds flow kernel XML with bill node N1 (form a) and N2 (form b), joined by line L1
        /// from N1 to N2; extraLine is added inside Lines, which P4 uses to add L2 ending at a node
        /// N9 that does not exist.
        /// </summary>
        private static string Flow(string a, string b, string extraLine = "")
        {
            // The xsi namespace must be declared because each node names its element type with
            // xsi:type.
            return "<FlowElement xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><Nodes><NodeElement xsi:type=\"BillNodeElement\"><Id>N1</Id><FormId>" + a + "</FormId></NodeElement>"
                + "<NodeElement xsi:type=\"BillNodeElement\"><Id>N2</Id><FormId>" + b + "</FormId></NodeElement></Nodes><Lines><LineElement><Id>L1</Id><SourceNodeId>N1</SourceNodeId><TargetNodeId>N2</TargetNodeId></LineElement>" + extraLine + "</Lines></FlowElement>";
        }

        /// <summary>Entry forms in two subsystems, flows P1 (good, version 1 used by an instance), P2 (no nodes), P3 (disabled), P4 (no convert rule, a broken line).</summary>
        private static void Seed()
        {
            // Clears earlier state so each test starts from the same data regardless of which test
            // ran before.
            Start.Reset();
            // Only DC_SaleOrder has a bill type field, which is why the configuration bill enables
            // FBillTypeId for it and disables it for DC_OutStock.
            Start.AddForms("dc-forms", @"{ ""id"": ""DC_SaleOrder"", ""name"": ""销售订单"", ""kind"": ""bill"", ""subsystem"": ""SAL"", ""fields"": [ { ""key"": ""FBillTypeID"", ""type"": ""billtype"", ""lookup"": ""BOS_BillType"" } ] }",
                @"{ ""id"": ""DC_OutStock"", ""name"": ""销售出库单"", ""kind"": ""bill"", ""subsystem"": ""SAL"" }", @"{ ""id"": ""DC_PurOrder"", ""name"": ""采购订单"", ""kind"": ""bill"", ""subsystem"": ""PUR"" }");
            // P3 is the disabled flow (status '1'), and P2 has a blank kernel, so it has no nodes.
            // The only convert rule is DC_SaleOrder to DC_OutStock, so P4's DC_SaleOrder to
            // DC_PurOrder line has none. V1 is P1's default version and is used by instance I1; V3
            // is disabled; V4 belongs to the disabled P3.
            Start.Play("sql INSERT INTO T_META_TOPCLASS (FID, FNAME, FSEQ) VALUES ('1', '供应链', 1)",
                "sql INSERT INTO T_META_SUBSYSTEM (FID, FNAME, FTOPCLASSID, FSEQ) VALUES ('SAL', '销售管理', '1', 1), ('PUR', '采购管理', '1', 2)",
                "sql INSERT INTO T_BF_PROCDEF (FID, FNUMBER, FNAME, FOBJECTTYPEID, FENABLESTATUS, FKERNELXML) VALUES ('P1', 'BF002', '销售流程', 'DC_SaleOrder', '0', '" + Flow("DC_SaleOrder", "DC_OutStock") + "'), "
                    + "('P2', 'BF001', '空流程', 'DC_PurOrder', '0', ' '), ('P3', 'BF003', '停用流程', 'DC_SaleOrder', '1', ' '), "
                    + "('P4', 'BF004', '销售采购', 'DC_SaleOrder', '0', '" + Flow("DC_SaleOrder", "DC_PurOrder", "<LineElement><Id>L2</Id><SourceNodeId>N2</SourceNodeId><TargetNodeId>N9</TargetNodeId></LineElement>") + "')",
                "sql INSERT INTO T_META_CONVERTRULE (FID, FSOURCEFORMID, FTARGETFORMID) VALUES ('R1', 'DC_SaleOrder', 'DC_OutStock')",
                "sql INSERT INTO T_BF_DEFVERSION (FID, FPROCDEFID, FNAME, FNVERSION, FSTATUS, FISDEFAULT) VALUES ('V1', 'P1', '销售流程', '1', '0', 1), ('V2', 'P1', '销售流程', '2', '0', 0), ('V3', 'P1', '销售流程', '3', '1', 0), ('V4', 'P3', '停用流程', '1', '0', 0)",
                "sql INSERT INTO T_BF_INSTANCE (FINSTANCEID, FFLOWID) VALUES ('I1', 'V1')");
        }

        /// <summary>
        /// First column of the first row as text; the tests build one-value results with || or
        /// group_concat.
        /// </summary>
        private static string Scalar(string sql)
        {
            return System.Convert.ToString(HostDatabase.ExecuteScalar(sql));
        }

        /// <summary>
        /// Keeps list-row lines and takes the id between "row " and the first colon, e.g. "row P1:
        /// FNumber=BF002; ..." gives "P1".
        /// </summary>
        private static List<string> Rows(List<string> lines)
        {
            return lines.Where(l => l.StartsWith("row ")).Select(l => l.Substring(4, l.IndexOf(':') - 4)).ToList();
        }

        /// <summary>
        /// Rows sort by number: BF001 (P2), BF002 (P1), BF003 (P3), BF004 (P4). Node SSAL keeps the
        /// flows whose entry form is in SAL, and the top class node T1 keeps all four.
        /// </summary>
        [Fact]
        public void SubsystemTreeFiltersFlowsByEntryFormSortedByNumber()
        {
            Seed();
            List<string> lines = Start.Play("open BOS_BFDesigner", "show");
            Assert.Equal(new[] { "P2", "P1", "P3", "P4" }, Rows(lines));
            Assert.Contains("control FGroupTreeView: tree=0(全部)[T1(供应链)[SSAL(销售管理) SPUR(采购管理)]]", lines);
            Assert.Equal(new[] { "P1", "P3", "P4" }, Rows(Start.Play("node SSAL")));
            Assert.Equal(new[] { "P2" }, Rows(Start.Play("node SPUR")));
            Assert.Equal(4, Rows(Start.Play("node T1")).Count);
        }

        /// <summary>
        /// The first tbcreate runs without the create grant and is refused. After the grant, the
        /// add form gets the selected node SSAL as its category, and saving opens the designer URL
        /// in Add mode with the new id. The desktop client shows the designer as a form instead.
        /// </summary>
        [Fact]
        public void NewFlowNeedsThePermissionThenSavesAndOpensTheDesigner()
        {
            Seed();
            Assert.Contains("message(Notice): 没有\"新增\"权限", Start.Play("open BOS_BFDesigner", "node SSAL", "bar tbcreate"));
            List<string> lines = Start.Play("grant BOS_BFDesigner " + Create, "bar tbcreate", "set FNumber BF010", "set FName 新流程", "set FObjectTypeId DC_SaleOrder", "bar tbSave");
            Assert.Contains("form shown: BOS_BFAdd {BusinessFlowCategory=SSAL}", lines);
            string id = Scalar("SELECT FID FROM T_BF_PROCDEF WHERE FNUMBER = 'BF010' AND FPROCESSTYPEID = 'SSAL' AND FENABLESTATUS = '0'");
            Assert.Contains(lines, l => l.StartsWith("action: OpenUrlWindow") && l.Contains("EditType=Add&VersionId=&ProcDefId=" + id + "&"));
            Assert.Contains(lines, l => l.StartsWith("row " + id + ": FNumber=BF010"));
            lines = Start.Play("client desktop", "open BOS_BFDesigner", "bar tbcreate", "set FNumber BF011", "bar tbSave");
            Assert.Contains(lines, l => l.StartsWith("form shown: BOS_FLowDesigner {domainid=770, pkValue=" + Scalar("SELECT FID FROM T_BF_PROCDEF WHERE FNUMBER = 'BF011'")));
        }

        /// <summary>
        /// Each publish attempt fails for a different reason, in order: no selection, no right,
        /// disabled P3, empty P2, and P4 with both a broken line and a missing convert rule. None
        /// of them may open the publisher.
        /// </summary>
        [Fact]
        public void PublishRefusesNoSelectionNoRightDisabledFlowEmptyFlowAndMissingConvertRule()
        {
            Seed();
            List<string> lines = Start.Play("open BOS_BFDesigner", "bar tbpublish", "select P1", "bar tbpublish", "grant BOS_BFDesigner " + Publish,
                "select P3", "bar tbpublish", "select P2", "bar tbpublish", "select P4", "bar tbpublish");
            Assert.Contains("message(Notice): 请从列表选中一个流程", lines);
            Assert.Contains("message(Notice): 您没有“发布”的权限。", lines);
            Assert.Contains("message(Notice): 对不起，禁用的流程无法发布。请先将其启动。", lines);
            Assert.Contains("result: 节点 当前流程未包含任何节点信息 (failure)", lines);
            Assert.Contains("result: 连线 连线“L2”的起点或终点节点不存在 (failure)", lines);
            Assert.Contains("result: 流程发布 “DC_SaleOrder”到“DC_PurOrder”没有可用的单据转换规则 (failure)", lines);
            Assert.DoesNotContain(lines, l => l.StartsWith("opened: BOS_BFPublisher"));
        }

        /// <summary>
        /// P1 has versions 1 to 3, and the publisher proposes 4. Version 2 is refused as taken.
        /// Saving version 4 as the default makes the refreshed list show 4 rows, logs under
        /// BOS_BFPublisher, and clears V1's default flag.
        /// </summary>
        [Fact]
        public void PublishSavesTheNextVersionAndRefusesAnExistingNumber()
        {
            Seed();
            List<string> lines = Start.Play("grant BOS_BFDesigner " + Publish, "open BOS_BFDesigner", "select P1", "bar tbpublish", "show", "set FVersion 2", "bar tbPublisher");
            Assert.Contains("value FVersion=4", lines);
            Assert.Contains("message(Notice): 版本号为2的版本已经存在！", lines);
            lines = Start.Play("set FVersion 4", "set FDescription 第四版", "set FIsSetDefaultVer true", "bar tbPublisher");
            Assert.Contains("log: 业务流程“销售流程”，版本号“4”发布成功", lines);
            Assert.Equal("rows: 4", lines.SkipWhile(l => l != "close: BOS_BFPublisher").ElementAt(1));
            Assert.Equal("4|0|1|第四版|BOS_BFPublisher", Scalar("SELECT v.FNVERSION || '|' || v.FSTATUS || '|' || v.FISDEFAULT || '|' || v.FDESCRIPTION || '|' || l.FOBJECTTYPEID FROM T_BF_DEFVERSION v, T_BAS_OPERATELOG l WHERE v.FKERNELXML LIKE '%DC_OutStock%'"));
            Assert.Equal("0", Scalar("SELECT FISDEFAULT FROM T_BF_DEFVERSION WHERE FID = 'V1'"));
        }

        /// <summary>
        /// Without user 110 the cover button is hidden. For user 110 the combo lists a blank entry
        /// and P1's three versions, and publishing with the blank entry gives an error. Covering V2
        /// rewrites it in place (description, modifier 110), so the version table still holds 4
        /// rows.
        /// </summary>
        [Fact]
        public void CoverPublishIsForUser110AndOverwritesTheChosenVersion()
        {
            Seed();
            Assert.Contains("bar item hidden: tbPublishCover", Start.Play("grant BOS_BFDesigner " + Publish, "open BOS_BFDesigner", "select P1", "bar tbPublishCover"));
            List<string> lines = Start.Play("user 110", "grant BOS_BFDesigner " + Publish, "open BOS_BFDesigner", "select P1", "bar tbPublishCover", "show", "bar tbPublisher");
            Assert.Contains("control FCombo: items=:,V1:1,V2:2,V3:3", lines);
            Assert.Contains("message(Error): 请选择要覆盖的版本", lines);
            Assert.Contains("return: true", Start.Play("set FCombo V2", "set FDescription 覆盖", "bar tbPublisher"));
            Assert.Equal("2|覆盖|110|4", Scalar("SELECT FNVERSION || '|' || FDESCRIPTION || '|' || FMODIFIERID || '|' || (SELECT count(1) FROM T_BF_DEFVERSION) FROM T_BF_DEFVERSION WHERE FID = 'V2'"));
        }

        /// <summary>
        /// Double-clicking with nothing selected and then on P1 without rights gives both refusals.
        /// With the info and design grants, the designer opens in Edit mode with no version id, and
        /// the info form opens on P1.
        /// </summary>
        [Fact]
        public void ProcessInfoAndDesignerNeedTheirRights()
        {
            Seed();
            List<string> lines = Start.Play("open BOS_BFDesigner", "dblclick", "select P1", "dblclick", "bar tbeditprocess");
            Assert.Contains("message(Notice): 您没有“流程信息管理”的权限。", lines);
            Assert.Contains("message(Notice): 您没有“修改”的权限。", lines);
            lines = Start.Play("grant BOS_BFDesigner " + Info, "grant BOS_BFDesigner " + Design, "bar tbeditprocess", "bar tbeditinfo");
            Assert.Contains(lines, l => l.StartsWith("action: OpenUrlWindow") && l.Contains("EditType=Edit&VersionId=&ProcDefId=P1&"));
            Assert.Contains("form shown: BOS_BFProcesInfo {pk=P1}", lines);
        }

        /// <summary>
        /// P1 is in use through V1 and instance I1, so it drops out with a validation naming BF002,
        /// and only P4 is disabled; ordered by id, the statuses read "0|1".
        /// </summary>
        [Fact]
        public void DisableDropsFlowsInUseWithAnErrorEach()
        {
            Seed();
            List<string> lines = Start.Play("open BOS_BFDesigner", "select P1 P4", "op StatusConvertDisable");
            Assert.Contains("operation: StatusConvertDisable [P4] done", lines);
            Assert.Contains("validation: BF002 流程已经被引用，不能禁用。", lines);
            Assert.Equal("0|1", Scalar("SELECT group_concat(FENABLESTATUS, '|') FROM (SELECT FENABLESTATUS FROM T_BF_PROCDEF WHERE FID IN ('P1', 'P4') ORDER BY FID)"));
        }

        /// <summary>
        /// P1's three versions are listed; row 2 is the disabled V3 and cannot become the default,
        /// while row 1 (V2) becomes the only default, clearing V1.
        /// </summary>
        [Fact]
        public void ProcessInfoShowsVersionsAndSetsAnEnabledDefault()
        {
            Seed();
            List<string> lines = Start.Play("grant BOS_BFDesigner " + Info, "open BOS_BFDesigner", "select P1", "dblclick", "show");
            Assert.Contains("entry FVersions: 3 rows", lines);
            Assert.Contains(lines, l => l.StartsWith("  2: FVersion=3; FStatus=1; FStatusName=禁用;") && l.EndsWith("FVersionId=V3"));
            Assert.Contains("message(Notice): 禁用的版本不能设置为默认版本！", Start.Play("row FVersions 2", "entrybar tbBtnSetDefault"));
            Assert.Contains("log: 业务流程“销售流程”，版本号“2”设置默认版本成功", Start.Play("row FVersions 1", "entrybar tbBtnSetDefault"));
            Assert.Equal("V2", Scalar("SELECT group_concat(FID) FROM T_BF_DEFVERSION WHERE FISDEFAULT = 1"));
        }

        /// <summary>
        /// Rows 0 and 1 (V1, V2) are chosen; V1 fails because I1 uses it, V2 is disabled, then V3
        /// is enabled, giving 0,1,0 by id. "By this" opens the designer on V2 and closes the info
        /// form.
        /// </summary>
        [Fact]
        public void VersionsAreDisabledUnlessUsedEnabledAndOpenedInTheDesigner()
        {
            Seed();
            List<string> lines = Start.Play("grant BOS_BFDesigner " + Info, "open BOS_BFDesigner", "select P1", "dblclick", "row FVersions 0 1", "entrybar tbBtnDisabled");
            Assert.Contains(lines, l => l.StartsWith("message(Error): 第1行禁用失败，当前版本被引用，不能禁用！"));
            Assert.Contains("反禁用成功！", string.Join("\n", Start.Play("row FVersions 2", "entrybar tbBtnEnabled")));
            Assert.Equal("0,1,0", Scalar("SELECT group_concat(FSTATUS) FROM (SELECT FSTATUS FROM T_BF_DEFVERSION WHERE FPROCDEFID = 'P1' ORDER BY FID)"));
            lines = Start.Play("row FVersions 1", "entrybar tbBtnByThis");
            Assert.Contains(lines, l => l.StartsWith("action: OpenUrlWindow") && l.Contains("EditType=Edit&VersionId=V2&ProcDefId=P1&"));
            Assert.Contains("close: BOS_BFProcesInfo", lines);
        }

        /// <summary>
        /// Saving process info must push the new name back into the designer's list row.
        /// </summary>
        [Fact]
        public void ProcessInfoSaveRefreshesTheList()
        {
            Seed();
            List<string> lines = Start.Play("grant BOS_BFDesigner " + Info, "open BOS_BFDesigner", "select P1", "bar tbeditinfo", "set FName 销售流程二", "bar tbSave");
            Assert.Contains(lines, l => l.StartsWith("row P1: FNumber=BF002; FName=销售流程二;"));
        }

        /// <summary>
        /// V3 is dropped as a disabled version and V4 because its flow P3 is disabled.
        /// </summary>
        [Fact]
        public void VersionListShowsEnabledVersionsOfEnabledFlows()
        {
            Seed();
            Assert.Equal(new[] { "V1", "V2" }, Rows(Start.Play("open BOS_BFVersion")));
        }

        /// <summary>
        /// C1's entry form is in SAL and C2's in PUR, so SPUR keeps only C2 and the root node 0
        /// shows both.
        /// </summary>
        [Fact]
        public void ConfigurationListFiltersBySubsystem()
        {
            Seed();
            Assert.Equal(new[] { "C1", "C2" }, Rows(Start.Play("sql INSERT INTO T_BF_PUBLISH (FID, FENTRYFORMID) VALUES ('C1', 'DC_SaleOrder'), ('C2', 'DC_PurOrder')", "open BOS_BFPublishList")));
            Assert.Equal(new[] { "C2" }, Rows(Start.Play("node SPUR")));
            Assert.Equal(new[] { "C1", "C2" }, Rows(Start.Play("node 0")));
        }

        /// <summary>
        /// Choosing DC_SaleOrder loads the existing C1 in Edit mode. Entries a and b share bill
        /// type BT1 and c has BT2. Setting b and then c as default leaves 0,1,1 by name: a loses
        /// its default to b, and c keeps its own. Cancelling c gives 0,1,0. A form with no
        /// configuration (DC_OutStock) starts a new, empty bill with the bill type locked.
        /// </summary>
        [Fact]
        public void ConfigurationBillLoadsOrStartsLocksBillTypeAndSetsTheDefault()
        {
            Seed();
            Start.Play("sql INSERT INTO T_BAS_BILLTYPE (FBILLTYPEID, FNAME) VALUES ('BT1', '标准'), ('BT2', '寄售')",
                "sql INSERT INTO T_BF_PUBLISH (FID, FENTRYFORMID) VALUES ('C1', 'DC_SaleOrder')",
                "sql INSERT INTO T_BF_PUBLISHENTRY (FENTRYID, FID, FNAME, FBFVERSIONID, FBILLTYPEID, FISDEFAULT) VALUES (1, 'C1', 'a', 'V1', 'BT1', 1), (2, 'C1', 'b', 'V2', 'BT1', 0), (3, 'C1', 'c', 'V2', 'BT2', 0)");
            List<string> lines = Start.Play("open BOS_BFPublishEdit", "set FEntryFormId DC_SaleOrder", "row FEntity 1", "entrybar tbSetDefault", "row FEntity 2", "entrybar tbSetDefault", "show", "bar tbSave");
            Assert.Contains("operation: Edit [C1] done", lines);
            Assert.Contains("control FBillTypeId:", lines);
            Assert.Contains("result: BOS_BFPublishEdit 销售订单的业务流程配置保存成功！ (success)", lines);
            Assert.Equal("0,1,1", Scalar("SELECT group_concat(FISDEFAULT) FROM (SELECT FISDEFAULT FROM T_BF_PUBLISHENTRY ORDER BY FNAME)"));
            Start.Play("row FEntity 2", "entrybar tbCancelDefault", "bar tbSave");
            Assert.Equal("0,1,0", Scalar("SELECT group_concat(FISDEFAULT) FROM (SELECT FISDEFAULT FROM T_BF_PUBLISHENTRY ORDER BY FNAME)"));
            lines = Start.Play("set FEntryFormId DC_OutStock", "show");
            Assert.Contains("title: 业务流程配置 - 新增", lines);
            Assert.Contains("control FBillTypeId: disabled", lines);
            Assert.Contains("entry FEntity: 0 rows", lines);
        }
    }
}
