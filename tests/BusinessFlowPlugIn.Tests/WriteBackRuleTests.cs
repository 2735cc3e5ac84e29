/*
 * Checks the write-back rule list form, its remark and network-control actions, the modification
 * history and its diff view, the rule designer and its expression dialog. Each test plays script
 * lines against a reset host and checks printed lines and database rows. The forms are registered
 * once by the static constructor, while Seed resets the host and inserts top classes, subsystems,
 * three rules, their settings and one user before each test. Permissions come from "grant" lines
 * with the New, View and Manage item ids, so a path played without a grant meets the refusal
 * notice. NewRule leaves the designer open with a rule that can be saved, and the calls that
 * follow act on that open designer.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Host;
using Xunit;

namespace BusinessFlowPlugIn.Tests
{
    /// <summary>Jobs 23–37: the write-back rule list, its remark, history and diff, the rule designer and its expression dialog.</summary>
    public class WriteBackRuleTests
    {
        /// <summary>
        /// Permission item ids played in "grant" lines on BOS_BFWriteBack; each test grants only
        /// the ones its path needs.
        /// </summary>
        private const string New = "fce8b1aca2144beeb3c6655eaf78bc34", View = "f323992d896745fbaab4a2717c79ce2e", Manage = "06392ee0a61143de86232dcc4e9d9344";

        /// <summary>The input bills, written as form files into a temp folder: an upstream order, a downstream delivery (linked entry FEntity), a return bill without links.</summary>
        private static readonly string[] Forms =
        {
            @"{ ""id"": ""WT_SaleOrder"", ""name"": ""销售订单"", ""kind"": ""bill"", ""subsystem"": ""SAL"", ""table"": ""T_WT_SO"",
                ""fields"": [ { ""key"": ""FBillNo"", ""name"": ""单据编号"" }, { ""key"": ""FCloseStatus"", ""type"": ""billstatus"", ""name"": ""关闭状态"", ""items"": [[""A"", ""正常""], [""B"", ""已关闭""]] }, { ""key"": ""FNote"", ""type"": ""multilang"", ""name"": ""备注"" } ],
                ""entries"": [ { ""key"": ""FSaleOrderEntry"", ""name"": ""明细"", ""table"": ""T_WT_SOE"", ""fields"": [ { ""key"": ""FQty"", ""type"": ""decimal"", ""name"": ""销售数量"" }, { ""key"": ""FStockOutQty"", ""type"": ""decimal"", ""name"": ""累计出库数量"" },
                    { ""key"": ""FRowClose"", ""type"": ""billstatus"", ""name"": ""行关闭"", ""items"": [[""A"", ""未关闭""], [""B"", ""已关闭""]] }, { ""key"": ""FPicture"", ""type"": ""image"" } ] } ] }",
            @"{ ""id"": ""WT_OutStock"", ""name"": ""销售出库单"", ""kind"": ""bill"", ""subsystem"": ""STK"", ""table"": ""T_WT_OS"", ""fields"": [ { ""key"": ""FBillNo"", ""name"": ""单据编号"" } ],
                ""entries"": [ { ""key"": ""FEntity"", ""name"": ""明细"", ""table"": ""T_WT_OSE"", ""fields"": [ { ""key"": ""FRealQty"", ""type"": ""decimal"", ""name"": ""实发数量"" }, { ""key"": ""FPrice"", ""type"": ""decimal"", ""name"": ""单价"" }, { ""key"": ""FQty"", ""type"": ""decimal"", ""name"": ""数量"" } ],
                    ""subEntries"": [ { ""key"": ""FEntity_Link"", ""link"": true, ""table"": ""T_WT_OSE_LK"" } ] },
                    { ""key"": ""FSerial"", ""name"": ""序列号"", ""table"": ""T_WT_OSS"", ""fields"": [ { ""key"": ""FSerialQty"", ""type"": ""decimal"", ""name"": ""序列号数量"" } ] } ] }",
            @"{ ""id"": ""WT_Receivable"", ""name"": ""应收单"", ""kind"": ""bill"", ""subsystem"": ""AR"", ""table"": ""T_WT_AR"" }",
            @"{ ""id"": ""WT_Return"", ""name"": ""退货单"", ""kind"": ""bill"", ""subsystem"": ""STK"", ""table"": ""T_WT_RT"", ""entries"": [ { ""key"": ""FEntity"", ""table"": ""T_WT_RTE"", ""fields"": [ { ""key"": ""FQty"", ""type"": ""decimal"", ""name"": ""退货数量"" } ] } ] }"
        };

        /// <summary>
        /// Runs once before the class's first test, so Seed, which resets the host, does not
        /// register the forms again.
        /// </summary>
        static WriteBackRuleTests()
        {
            Start.AddForms("wbrule-forms", Forms);
        }

        /// <summary>Top classes SCM (SAL, STK), FIN (AR only), HR (none); rules WB01 (remark, new network control), WB02 (built-in, preset), WB03 (no setting row).</summary>
        private static void Seed()
        {
            Start.Reset();
            // The setting rows give WB01 network type '1' and WB02 type '2'. The list shows these
            // as 启用新网控 and 默认网控, and WB03, which has no setting row, also shows 默认网控 with an empty
            // remark. WB02 alone has a package id and system status '1'.
            Start.Play("sql INSERT INTO T_META_TOPCLASS (FID, FNAME, FSEQ) VALUES ('SCM', '供应链', 1), ('FIN', '财务会计', 2), ('HR', '人力资源', 3)",
                "sql INSERT INTO T_META_SUBSYSTEM (FID, FNAME, FTOPCLASSID, FSEQ) VALUES ('SAL', '销售管理', 'SCM', 1), ('STK', '库存管理', 'SCM', 2), ('AR', '应收款管理', 'FIN', 3)",
                "sql INSERT INTO T_BF_WRITEBACKRULE (FID, FNAME, FTARGETFORMID, FSOURCEFORMID, FFORBIDSTATUS, FPACKAGEID, FSYSSTATUS) VALUES ('WB01', '出库反写订单', 'WT_OutStock', 'WT_SaleOrder', 'A', NULL, '0'),"
                    + " ('WB02', '应收反写出库', 'WT_Receivable', 'WT_OutStock', 'A', 'PKG001', '1'), ('WB03', '退货反写出库', 'WT_Return', 'WT_OutStock', 'A', NULL, '0')",
                "sql INSERT INTO T_BF_WRITEBACKRULESETTING (FID, FSEQ, FREMARK, FWBNETWORKCTRLTYPE) VALUES ('WB01', 1, '订单出库', '1'), ('WB02', 1, '标准规则', '2')",
                "sql INSERT INTO T_SEC_USER (FUSERID, FNUMBER, FNAME) VALUES (100001, 'demo', 'demo')");
        }

        /// <summary>The designer opened from the list on a new rule (the user may create rules), filled in until it can be saved.</summary>
        private static List<string> NewRule(string key)
        {
            // Fills in key, name, target WT_OutStock and source WT_SaleOrder. It then uses the
            // expression dialog twice: FQty*FPrice as the formula over target fields, and
            // FStockOutQty as the commit field on the source. The designer is left open and
            // unsaved, so callers follow with "bar tbSave" or "close".
            return Start.Play("open BOS_BFWriteBack", "bar tbNew", "set FKey " + key, "set FName 出库反写订单数量", "set FTargetFormId WT_OutStock", "set FSourceFormId WT_SaleOrder",
                "f7 FFormula", "event ExpressionChanged FQty*FPrice", "bar tbOK", "f7 FSourceCommitFieldKey", "event ExpressionChanged FStockOutQty", "bar tbOK");
        }

        /// <summary>
        /// Keeps the text between "row " and the first colon of each row line, so "row WB01:
        /// FName=…" gives WB01.
        /// </summary>
        private static List<string> Rows(List<string> lines)
        {
            return lines.Where(l => l.StartsWith("row ")).Select(l => l.Substring(4, l.IndexOf(':') - 4)).ToList();
        }

        /// <summary>
        /// Reads one database value as text, so counts and group_concat results compare directly
        /// with strings.
        /// </summary>
        private static string Scalar(string sql)
        {
            return System.Convert.ToString(HostDatabase.ExecuteScalar(sql));
        }

        [Fact]
        public void TreeFiltersRulesByTargetSubsystemAndGroupSearchNarrowsTheTree()
        {
            Seed();
            List<string> lines = Start.Play("open BOS_BFWriteBack", "show");
            // The tree shows every top class with its subsystems, with HR having none.
            Assert.Contains("control FGroupTreeView: tree=0(全部)[TSCM(供应链)[SSAL(销售管理) SSTK(库存管理)] TFIN(财务会计)[SAR(应收款管理)] THR(人力资源)]", lines);
            // SCM and its STK subsystem both list WB01 and WB03, whose targets are STK bills.
            Assert.Equal(new[] { "WB01", "WB03" }, Rows(Start.Play("node TSCM")));
            Assert.Equal(new[] { "WB01", "WB03" }, Rows(Start.Play("node SSTK")));
            // HR has no subsystems, and all three rules are listed for it.
            Assert.Equal(3, Rows(Start.Play("node THR")).Count);
            // Searching 应收 keeps only FIN with its AR node and selects FIN. A keyword that matches
            // nothing empties the tree but keeps that selection.
            Assert.Contains("tree FGroupTreeView: nodes=TFIN(财务会计)[SAR(应收款管理)] selected=TFIN", Start.Play("set FKeyword 应收", "click FGroupQuery", "show"));
            Assert.Contains("tree FGroupTreeView: nodes= selected=TFIN", Start.Play("set FKeyword 不存在", "click FGroupQuery", "show"));
        }

        [Fact]
        public void MendTopClassWithOneSubsystemFiltersOnThatSubsystem()
        {
            Seed();
            Start.Play("open BOS_BFWriteBack");
            // FIN has the single subsystem AR, so its node filters on AR and lists WB02 alone.
            Assert.Equal(new[] { "WB02" }, Rows(Start.Play("node TFIN")));
        }

        [Fact]
        public void NewViewAndCopyOpenTheDesignerAsThePermissionsSay()
        {
            Seed();
            // Without grants, New and Copy each give the no-permission notice, while View still
            // opens the designer read-only with Save hidden.
            List<string> lines = Start.Play("open BOS_BFWriteBack", "bar tbNew", "select WB01", "bar tbView", "show", "close", "bar tbCopy");
            Assert.Contains("message(Notice): 您没有“新增”的权限。", lines);
            Assert.Contains("form shown: BOS_BFDesignWriteBack {RULEID=WB01, TARGETFORMID=, ISVIEW=true}", lines);
            Assert.Contains("control tbSave: hidden text=保存", lines);
            Assert.Equal(2, lines.Count(l => l.StartsWith("message(Notice): 您没有")));
            // With View and New granted, a double-click opens the rule editable, and Copy passes
            // ISCOPY. The copy shows neither the old key nor a formula description.
            lines = Start.Play("grant BOS_BFWriteBack " + View, "grant BOS_BFWriteBack " + New, "dblclick", "close", "bar tbCopy", "show");
            Assert.Contains("form shown: BOS_BFDesignWriteBack {RULEID=WB01, TARGETFORMID=, ISVIEW=false}", lines);
            Assert.Contains("form shown: BOS_BFDesignWriteBack {RULEID=WB01, TARGETFORMID=, ISVIEW=false, ISCOPY=true}", lines);
            Assert.DoesNotContain("value FKey=WB01", lines);
            Assert.Contains("value FFormula=", lines);
            // With WB01's row deleted from the table, View still opens on the id but loads no key.
            lines = Start.Play("close", "sql DELETE FROM T_BF_WRITEBACKRULE WHERE FID = 'WB01'", "bar tbView", "show");
            Assert.Contains("form shown: BOS_BFDesignWriteBack {RULEID=WB01, TARGETFORMID=, ISVIEW=false}", lines);
            Assert.DoesNotContain("value FKey=WB01", lines);
        }

        [Fact]
        public void DeleteRefusesABuiltInRuleAndDeletesAPlainOneWithItsSetting()
        {
            Seed();
            // WB02 is refused as built-in, and the whole delete is cancelled, so WB03 survives the
            // first attempt.
            List<string> lines = Start.Play("open BOS_BFWriteBack", "select WB02 WB03", "bar tbDelete");
            Assert.Contains("message(Error): 规则[应收反写出库]为内置数据，不能删除。 [删除失败]", lines);
            Assert.Contains("operation cancelled: Delete", lines);
            // Deleting WB01 alone succeeds and removes its setting row as well, leaving only
            // WB02's.
            Assert.Contains("operation: Delete [WB01] done", Start.Play("select WB01", "bar tbDelete"));
            Assert.Equal("WB02,WB03", Scalar("SELECT group_concat(FID) FROM T_BF_WRITEBACKRULE"));
            Assert.Equal("WB02", Scalar("SELECT group_concat(FID) FROM T_BF_WRITEBACKRULESETTING"));
        }

        [Fact]
        public void NetworkControlTypeIsWrittenToTheChosenRules()
        {
            Seed();
            // Without a selection the network-control button only warns.
            Assert.Contains("message(Warning): 请选择反写规则。", Start.Play("open BOS_BFWriteBack", "bar tbResetWBCtrl"));
            // With WB01 and WB03 selected, both end with type 2, WB03 gaining a setting row it
            // lacked. The refreshed list shows 默认网控.
            List<string> lines = Start.Play("select WB01 WB03", "bar tbResetWBCtrl");
            Assert.Contains("message(Notice): 网控类型设置成功！", lines);
            Assert.Equal("2,2", Scalar("SELECT group_concat(FWBNETWORKCTRLTYPE) FROM T_BF_WRITEBACKRULESETTING WHERE FID IN ('WB01', 'WB03')"));
            Assert.Contains(lines, l => l.StartsWith("row WB01:") && l.EndsWith("FWBNetWorkCtrlType=默认网控"));
            // The other button sets only WB03, to type 1.
            Start.Play("select WB03", "bar tbOnlyWBCtrl");
            Assert.Equal("1", Scalar("SELECT FWBNETWORKCTRLTYPE FROM T_BF_WRITEBACKRULESETTING WHERE FID = 'WB03'"));
        }

        [Fact]
        public void RemarkIsShownAndSavedToTheChosenRules()
        {
            Seed();
            Assert.Contains("message(Warning): 请选择需要备注的反写规则。", Start.Play("open BOS_BFWriteBack", "bar tbRemark"));
            // The remark dialog opens with the first selected rule's remark, 订单出库. Saving writes
            // the new remark to both selected rules and refreshes the list.
            List<string> lines = Start.Play("select WB01 WB03", "bar tbRemark", "show", "set FRemark 数量反写", "bar tbSave");
            Assert.Contains("form shown: BOS_BFWriteBackRemark {FRemark=订单出库, HasValue=true}", lines);
            Assert.Contains("value FRemark=订单出库", lines);
            Assert.Contains(lines, l => l.StartsWith("row WB03:") && l.Contains("FRemark=数量反写;"));
            Assert.Equal("数量反写,数量反写", Scalar("SELECT group_concat(FREMARK) FROM T_BF_WRITEBACKRULESETTING WHERE FID IN ('WB01', 'WB03')"));
        }

        [Fact]
        public void MendRemarkFormUsesTheRemarkTheListPassed()
        {
            Seed();
            // The remark is changed in the table after the list has loaded, yet the dialog still
            // shows 订单出库, the value the list row holds.
            List<string> lines = Start.Play("open BOS_BFWriteBack", "sql UPDATE T_BF_WRITEBACKRULESETTING SET FREMARK = '已改' WHERE FID = 'WB01'", "select WB01", "bar tbRemark", "show");
            Assert.Contains("value FRemark=订单出库", lines);
        }

        [Fact]
        public void HistoryListsTheSavesShowsOneAndDiffsTwo()
        {
            Seed();
            Start.Play("grant BOS_BFWriteBack " + New);
            NewRule("WB10");
            // WB10 is saved as new and then saved again after its write-back type is changed to
            // Lessen, which gives it two log rows.
            Start.Play("bar tbSave", "grant BOS_BFWriteBack " + View, "select WB10", "bar tbView", "set FWriteBackType Lessen", "bar tbSave");
            // History is refused for more than one rule, and WB01 has no log rows.
            Assert.Contains("message(Warning): 每次只能查询一条反写规则的修改记录。", Start.Play("select WB01 WB10", "bar tbHisVersion"));
            Assert.Contains("message(Notice): 没有修改记录", Start.Play("select WB01", "bar tbHisVersion", "close"));
            // Shows the log, views the metadata of row 0, then tries the diff with one row
            // selected (refused) and again with rows 0 and 1.
            List<string> lines = Start.Play("select WB10", "bar tbHisVersion", "show", "row FEntity 0", "click FBtbView", "show", "close", "click FBtnDiff", "row FEntity 0 1", "click FBtnDiff", "show");
            Assert.Contains(lines, l => l.StartsWith("  1: FModifyTime=") && l.EndsWith("FModifierName=demo; FEditType=8; FID=1"));
            Assert.Contains(lines, l => l.StartsWith("value FMetaXml=") && l.Contains("<WriteBackType>Lessen</WriteBackType>"));
            Assert.Contains("message(Notice): 请选择两条修改记录进行差异对比", lines);
            string grid = lines.Single(l => l.StartsWith("control FEntity: header FSrcText=前版元数据"));
            // Grid row 16, shown as line number 17, is the changed WriteBackType line, and it gets
            // its own colour on each side.
            Assert.Contains("color FSrcText[16]=#FF0000 color FDestText[16]=#458B00", grid);
            Assert.Contains(lines, l => l.StartsWith("  16: FRowNumber=17; FSrcText=    <WriteBackType>Add</WriteBackType>; FDestText=    <WriteBackType>Lessen"));
        }

        [Fact]
        public void ForbidRunsOnlyAfterYes()
        {
            Seed();
            // Answering no to the confirmation, which counts the two selected rules, leaves both
            // enabled.
            List<string> lines = Start.Play("open BOS_BFWriteBack", "select WB01 WB03", "bar tbForbid", "answer no");
            Assert.Contains(lines, l => l.EndsWith("您确认禁用本次选择的2条反写规则吗？"));
            Assert.Equal("A", Scalar("SELECT FFORBIDSTATUS FROM T_BF_WRITEBACKRULE WHERE FID = 'WB01'"));
            Assert.Contains("operation: Forbid [WB01, WB03] done", Start.Play("bar tbForbid", "answer yes"));
            // Answering yes forbids WB01 and WB03 and leaves WB02 as A.
            Assert.Equal("B,A,B", Scalar("SELECT group_concat(FFORBIDSTATUS) FROM T_BF_WRITEBACKRULE"));
        }

        [Fact]
        public void CellsShowBuiltInIdAndNetworkControl()
        {
            Seed();
            List<string> lines = Start.Play("open BOS_BFWriteBack");
            // FPackageId is shown as 否 or 是 depending on whether the rule has a package. WB01's
            // setting row supplies its remark and new network control.
            Assert.Contains("row WB01: FName=出库反写订单; FWBId=WB01; FTargetFormId=WT_OutStock; FSourceFormId=WT_SaleOrder; FForbidStatus=A; FPackageId=否; FSysStatus=0; FRemark=订单出库; FWBNetWorkCtrlType=启用新网控", lines);
            Assert.Contains(lines, l => l.StartsWith("row WB02:") && l.Contains("FPackageId=是;") && l.EndsWith("FWBNetWorkCtrlType=默认网控"));
            Assert.Contains(lines, l => l.StartsWith("row WB03:") && l.EndsWith("FRemark=; FWBNetWorkCtrlType=默认网控"));
        }

        [Fact]
        public void SystemStatusListLeavesOutPresetRules()
        {
            Seed();
            // WB02, the rule with a package and system status '1', is not listed.
            Assert.Equal(new[] { "WB01", "WB03" }, Rows(Start.Play("open BOS_BFWriteBackSys")));
        }

        [Fact]
        public void DesignerOpensNewEditCopyAndPreview()
        {
            Seed();
            // With New and Manage granted, a new rule starts with the excess check
            // GiveWarningWhilePushAgain, offers the three write-back types, and shows the forbid
            // status control.
            List<string> lines = Start.Play("grant BOS_BFWriteBack " + New, "grant BOS_BFWriteBack " + Manage, "open BOS_BFWriteBack", "bar tbNew", "show", "close");
            Assert.Contains("value FExcessCheckType=GiveWarningWhilePushAgain", lines);
            Assert.Contains("control FWriteBackType: items=Add:累加,Lessen:扣减,Cover:覆盖", lines);
            Assert.Contains("control FForbidStatus:", lines);
            NewRule("WB10");
            // After WB10 is saved, the script views it, copies it and then views built-in WB02.
            // Stored formulas display as field names, such as FQty*FPrice becoming 数量*单价.
            lines = Start.Play("bar tbSave", "grant BOS_BFWriteBack " + View, "select WB10", "bar tbView", "show", "close", "bar tbCopy", "show", "close", "select WB02", "bar tbView", "show");
            Assert.Contains("value FFormula=数量*单价", lines);
            Assert.Contains("value FSourceCommitFieldKey=累计出库数量", lines);
            Assert.Contains("control FForbidStatus: hidden", lines);
            Assert.Contains("value FKey=WB10", lines);
            // The name appears once for the view and once for the copy, while the key WB10 comes
            // only from the view.
            Assert.Equal(2, lines.Count(l => l == "value FName=出库反写订单数量"));
            // SkipWhile limits these checks to output printed after WB02's designer opened: its
            // key is disabled and Save hidden.
            Assert.Contains("control FKey: disabled", lines.SkipWhile(l => !l.StartsWith("form shown: BOS_BFDesignWriteBack {RULEID=WB02")));
            Assert.Contains("control tbSave: hidden text=保存", lines.SkipWhile(l => !l.StartsWith("form shown: BOS_BFDesignWriteBack {RULEID=WB02")));
        }

        [Fact]
        public void ExpressionDialogShowsTheFieldTreeSearchesAndReturnsTheTranslation()
        {
            Seed();
            // The formula dialog first asks for a target bill. After WT_OutStock is chosen, it
            // shows the target's header and both entries, with '=' disabled and no '+' button.
            List<string> lines = Start.Play("grant BOS_BFWriteBack " + New, "open BOS_BFWriteBack", "bar tbNew", "f7 FFormula", "set FTargetFormId WT_OutStock", "f7 FFormula", "show");
            Assert.Contains("message(Notice): 请先选择下游单据。", lines);
            Assert.Contains("tree FSourceTree: nodes=FBillHead(销售出库单)[FBillNo(单据编号)] FEntity(明细)[FRealQty(实发数量) FPrice(单价) FQty(数量)] FSerial(序列号)[FSerialQty(序列号数量)]", lines);
            Assert.Contains("control FEQUAL: disabled text==", lines);
            Assert.DoesNotContain(lines, l => l.StartsWith("control FADD:"));
            // The matches for 数量 are FRealQty, FQty and FSerialQty, so two clicks select FQty.
            // After FBillNo is selected, four clicks pass the three matches and then give the
            // last-field notice. An unknown text gets its own notice.
            lines = Start.Play("set FSearchText 数量", "click FSearchBtn", "click FSearchBtn", "show", "node FBillNo", "click FSearchBtn", "click FSearchBtn", "click FSearchBtn", "click FSearchBtn", "set FSearchText 无此字段", "click FSearchBtn");
            Assert.Contains("tree FSourceTree: nodes=FBillHead(销售出库单)[FBillNo(单据编号)] FEntity(明细)[FRealQty(实发数量) FPrice(单价) FQty(数量)] FSerial(序列号)[FSerialQty(序列号数量)] selected=FQty", lines);
            Assert.Contains("message(Notice): 已是最后的查询字段", lines);
            Assert.Contains("message(Notice): 没有对应的字段", lines);
            // OK returns the expression and its description keyed by locale, and the designer
            // field shows the description.
            lines = Start.Play("event ExpressionChanged FQty*FPrice", "show", "bar tbOK", "show");
            Assert.Contains("value FExpressionDesc=数量*单价", lines);
            Assert.Contains("return: {\"Locked\":false,\"Expression\":\"FQty*FPrice\",\"ExpressionDesc\":{\"2052\":\"数量*单价\"}}", lines);
            Assert.Contains("value FFormula=数量*单价", lines);
            // The commit-field dialog shows the source order's fields but not the multilang FNote
            // or the image FPicture; here '+' is present but disabled.
            lines = Start.Play("set FSourceFormId WT_SaleOrder", "f7 FSourceCommitFieldKey", "show");
            Assert.Contains("tree FSourceTree: nodes=FBillHead(销售订单)[FBillNo(单据编号) FCloseStatus(关闭状态)] FSaleOrderEntry(明细)[FQty(销售数量) FStockOutQty(累计出库数量) FRowClose(行关闭)]", lines);
            Assert.Contains("control FADD: disabled text=+", lines);
        }

        [Fact]
        public void FieldEditsRegenerateTheDescriptionsAndStatusLists()
        {
            Seed();
            Start.Play("grant BOS_BFWriteBack " + New);
            NewRule("WB10");
            // Setting Cover, a conditional excess check and row-close values regenerates the
            // write-back, close and excess description fields.
            List<string> lines = Start.Play("set FWriteBackType Cover", "set FExcessCheckType SelectCheckTypeByCondition", "set FExcessSelectTrue Warning", "set FEntityCloseFieldKey FRowClose", "set FEntityCloseFieldSuccesStatus B", "show");
            Assert.Contains(lines, l => l.StartsWith("value FRemarks2=[ 销售出库单 ] 在 [ 保存 ] 时，") && l.Contains("[ 覆盖 ] 到 [ 销售订单.累计出库数量 ]") && l.EndsWith("反写回退值为 [ 不处理 ]；"));
            Assert.Contains(lines, l => l.StartsWith("value FRemarks3=") && l.Contains("则设置 [ 销售订单.行关闭 ] 为 [ 已关闭 ]"));
            Assert.Contains(lines, l => l.StartsWith("value FRemarks4=检查源单[ 销售订单 ]") && l.Contains("如果满足，则 [ 允许超额一次 ]"));
            // The close field choices offer only status-type fields after an empty first item. The
            // status values come from the chosen field's items.
            Assert.Contains("control FEntityCloseFieldKey: items=:,FCloseStatus:关闭状态,FRowClose:行关闭", lines);
            Assert.Contains("control FEntityCloseFieldFailStatus: items=:,A:未关闭,B:已关闭", lines);
            Assert.Contains("control FWriteBackFallbackValue: items=NotProcess:不处理,Clear:清空,FieldDefaultValue:字段缺省值", lines);
            Assert.Contains("control FExcessSelectFormula:", lines);
            // With the source form cleared, choosing FCloseStatus leaves the fail-status items as
            // they were for FRowClose.
            lines = Start.Play("set FSourceFormId", "set FEntityCloseFieldKey FCloseStatus", "show");
            Assert.Contains("control FEntityCloseFieldFailStatus: items=:,A:未关闭,B:已关闭", lines);
        }

        [Fact]
        public void SaveRefusesEachFaultyRuleAndSavesAGoodOne()
        {
            Seed();
            // An empty new rule is refused first for its missing formula.
            Assert.Contains("message(Error): 反写值计算公式不能为空。", Start.Play("grant BOS_BFWriteBack " + New, "open BOS_BFWriteBack", "bar tbNew", "bar tbSave"));
            Start.Play("grant BOS_BFWriteBack " + Manage);
            NewRule("WB10");
            // Each entry holds steps and then the expected error. The steps build on the same open
            // designer, so each entry repairs the previous fault before causing the next.
            string[][] faults =
            {
                new[] { "set FExcessCheckType Forbid", "超额检查公式不能为空。" },
                new[] { "f7 FExcessCheckFormula", "event ExpressionChanged FStockOutQty>FQty", "bar tbOK", "set FExcessCheckMessage \" \"", "超额提示信息。" },
                new[] { "set FExcessCheckMessage 超出订单数量", "set FExcessCheckType SelectCheckTypeByCondition", "级别选择公式不能为空" },
                new[] { "set FExcessCheckType Warning", "set FEntityCloseFieldKey FRowClose", "set FEntityCloseFieldSuccesStatus B", "set FEntityCloseFieldFailStatus B", "“行关闭状态值”与“行未关闭状态值”不能相同。" },
                new[] { "set FEntityCloseFieldFailStatus A", "set FBillCloseFieldKey FCloseStatus", "set FBillCloseFieldSuccesStatus B", "set FBillCloseFieldFailStatus B", "“关闭状态值”与“未关闭状态值”不能相同。" },
                new[] { "set FBillCloseFieldFailStatus A", "set FForbidStatus true", "set FTargetFormId WT_Return", "下游单据退货单的单据关联配置未设定，无法支持联查、反写" },
                new[] { "set FTargetFormId WT_OutStock", "f7 FFormula", "event ExpressionChanged FQty+FSerialQty", "bar tbOK", "反写值计算公式所用的字段，必须是单据头及关联主单据体中的字段。" }
            };
            foreach (string[] fault in faults)
            {
                // Plays all but the last element and then saves; the refusal must be the final
                // line printed.
                List<string> refused = Start.Play(fault.Take(fault.Length - 1).Concat(new[] { "bar tbSave" }).ToArray());
                Assert.Equal("message(Error): " + fault.Last(), refused.Last());
            }
            // A formula built only from target fields, FQty and FPrice, replaces the one using
            // FSerialQty from the unlinked FSerial entry. The save then succeeds and the list
            // refreshes with WB10.
            List<string> lines = Start.Play("f7 FFormula", "event ExpressionChanged FQty*FPrice", "bar tbOK", "bar tbSave");
            Assert.Contains("log: 反写规则“出库反写订单数量”创建成功，并且已启用", lines);
            Assert.Contains("return: true", lines);
            Assert.Contains(lines, l => l.StartsWith("row WB10: FName=出库反写订单数量; FWBId=WB10; FTargetFormId=WT_OutStock; FSourceFormId=WT_SaleOrder; FForbidStatus=A; FPackageId=否"));
            Assert.Equal("8", Scalar("SELECT FEDITTYPE FROM T_META_METADATALOG WHERE FMETAID = 'WB10'"));
        }

        [Fact]
        public void CloseWithUnsavedChangesAsksYesNoCancel()
        {
            Seed();
            Start.Play("grant BOS_BFWriteBack " + New);
            NewRule("WB10");
            // Cancel keeps the designer open. With Forbid set and no excess formula, the save
            // behind "yes" is refused, so the designer stays open and no close line is printed.
            List<string> lines = Start.Play("close", "answer cancel", "set FExcessCheckType Forbid", "close", "answer yes");
            Assert.Equal(2, lines.Count(l => l == "message(Notice, YesNoCancel): 内容已经修改，是否保存？"));
            Assert.DoesNotContain(lines, l => l.StartsWith("close:"));
            // "no" closes without saving, so WB10 is never stored.
            Assert.Contains("close: BOS_BFDesignWriteBack", Start.Play("close", "answer no"));
            Assert.Equal("0", Scalar("SELECT count(1) FROM T_BF_WRITEBACKRULE WHERE FID = 'WB10'"));
            NewRule("WB11");
            // A rule that can be saved, closed with yes, is saved and returns true.
            lines = Start.Play("close", "answer yes");
            Assert.Contains("return: true", lines);
            Assert.Equal("1", Scalar("SELECT count(1) FROM T_BF_WRITEBACKRULE WHERE FID = 'WB11'"));
        }

        [Fact]
        public void HistoryButtonShowsTheRulesLog()
        {
            Seed();
            Start.Play("grant BOS_BFWriteBack " + New);
            NewRule("WB10");
            // A rule not yet saved has no history. After "close" and then "bar tbSave", WB10 is
            // stored.
            Assert.Contains("message(Notice): 没有修改记录", Start.Play("bar tbHisVersion", "close", "bar tbSave"));
            // Viewing WB10 and asking for history opens the log form on WB10 with one row.
            List<string> lines = Start.Play("select WB10", "bar tbView", "bar tbHisVersion", "show");
            Assert.Contains("form shown: BOS_BF_WBHisVesion {WbRuleId=WB10}", lines);
            Assert.Contains("entry FEntity: 1 rows", lines);
        }
    }
}
