/*
 * Plays script lines against a freshly reset host and checks what the host prints for the
 * business-flow user forms. These cover starting a published flow, adding and removing favourites,
 * the flow-chart viewer, convert-rule import, and the flow, node and line property dialogs of the
 * designer. Every test calls Seed first, which resets the host, registers two bill forms and
 * publishes one flow for each. Forms opened in one Play call stay open in the host, so a test can
 * split its script over several calls and assert on each call's slice of output. Dialog arguments
 * are built by Input, and the dialog's result is read back by Returned, which undoes the same
 * serialization.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.BusinessFlow.Extend;
using Kingdee.BOS.Host;
using Xunit;

namespace BusinessFlowPlugIn.Tests
{
    /// <summary>Jobs 15–22: my flows, favourites, the chart viewer, convert-rule import and the designer's property dialogs.</summary>
    public class MyFlowsTests
    {
        /// <summary>
        /// Permission item id played in a "grant" line on MF_SaleOrder. Until it is granted,
        /// starting the sales flow ends in the no-add-right notice instead of opening the bill.
        /// </summary>
        private const string AddRight = "fce8b1aca2144beeb3c6655eaf78bc34";
        /// <summary>
        /// Script prefix that opens the main console and then opens a form as its child tab. It
        /// ends in "child " so the form id is appended straight after it, and Play splits it on its
        /// newlines into three script lines. Starting a flow needs this console; without it the
        /// start button gives the "cannot find main console" error.
        /// </summary>
        private const string InTab = "open BOS_MainConsole\nchild BOS_MainConsole\nchild ";

        /// <summary>
        /// Sets up the state each test assumes: an empty host and forms MF_SaleOrder and
        /// MF_PurOrder. MF_SaleOrder has text, base-data, image and bill-type fields. There are
        /// flow versions V1 and V2, bill type BT1 for the order, and a publish record for each
        /// form. The scripts later select those two publish entries as rows 1 and 2.
        /// </summary>
        private static void Seed()
        {
            // Must run before anything else, since it empties the database, the form runtime and
            // the collected output, so no earlier test's rows or open forms are left over.
            Start.Reset();
            Start.AddForms("mf-forms", @"{ ""id"": ""MF_SaleOrder"", ""name"": ""销售订单"", ""kind"": ""bill"", ""subsystem"": ""SAL"", ""supportPermissionControl"": 1, ""table"": ""T_MF_ORDER"",
                ""fields"": [ { ""key"": ""FBillNo"", ""type"": ""text"", ""name"": ""单据编号"" }, { ""key"": ""FSalerId"", ""type"": ""basedata"", ""lookup"": ""SEC_User"", ""name"": ""销售员"" },
                    { ""key"": ""FPicture"", ""type"": ""image"", ""name"": ""图片"" }, { ""key"": ""FBillTypeID"", ""type"": ""billtype"", ""lookup"": ""BOS_BillType"", ""name"": ""单据类型"" } ] }",
                @"{ ""id"": ""MF_PurOrder"", ""name"": ""采购订单"", ""kind"": ""bill"", ""subsystem"": ""PUR"" }");
            // In V1's designer XML, char(10) puts a newline between the two elements; the chart
            // viewer test expects that newline to come out as a space. V2's chart is a single
            // space. Only the sales entry is given bill type BT1, so starting the purchase flow
            // passes no billType.
            Play("sql INSERT INTO T_BF_DEFVERSION (FID, FPROCDEFID, FNAME, FNVERSION, FOBJECTTYPEID, FDESIGNERXML) VALUES ('V1', 'P1', '销售流程', '1', 'MF_SaleOrder', '<C BusinessFlowElementTypeId=\"B\">' || char(10) || '<L RefBusinessFlowElementId=\"N1\" BusinessFlowElementClass=\"X\"/></C>'), ('V2', 'P2', '采购流程', '1', 'MF_PurOrder', ' ')",
                "sql INSERT INTO T_BAS_BILLTYPE (FBILLTYPEID, FNAME, FBILLFORMID) VALUES ('BT1', '标准销售订单', 'MF_SaleOrder')",
                "open BOS_BFPublishEdit", "set FEntryFormId MF_SaleOrder", "op NewEntry", "set FName 销售流程 0", "set FBFVersionId V1 0", "set FBillTypeId BT1 0", "bar tbSave",
                "set FEntryFormId MF_PurOrder", "op NewEntry", "set FName 采购流程 0", "set FBFVersionId V2 0", "bar tbSave", "close");
        }

        /// <summary>
        /// Splits every argument on '\n' before handing the lines to Start.Play, so a multi-line
        /// prefix such as InTab counts as several script lines. Each line must succeed, and only
        /// the output printed during this call is returned.
        /// </summary>
        private static List<string> Play(params string[] lines)
        {
            return Start.Play(lines.SelectMany(l => l.Split('\n')).ToArray());
        }

        /// <summary>
        /// Builds the inputData argument for opening a designer dialog. The element is serialized
        /// with FlowElement's Dcxml serializer, base64-encoded and wrapped in single quotes, so it
        /// travels as one argument of the "open" line.
        /// </summary>
        private static string Input(object element)
        {
            return "inputData='" + FlowElement.SerializeToBase64(FlowElement.GetDcxmlSerializer().SerializeToString(element)) + "'";
        }

        /// <summary>
        /// Reverses Input on a dialog's result. Exactly one "return: " line must be present,
        /// because Single throws on none or several. The text after the 8-character prefix is
        /// base64-decoded, deserialized and cast to T.
        /// </summary>
        private static T Returned<T>(List<string> lines)
        {
            string base64 = lines.Single(l => l.StartsWith("return: ")).Substring(8);
            return (T)FlowElement.GetDcxmlSerializer().DeserializeFromString(FlowElement.DeserializeFromBase64(base64));
        }

        [Fact]
        public void StartFlowRefusesSelectionMistakesAndOpensThePermittedEntryBill()
        {
            Seed();
            // Opened on its own rather than inside the console, the form refuses the start before
            // any selection or permission check.
            Assert.Contains("message(Error): 找不到主控界面，无法在主控界面上开启新页签，发起流程!", Play("open BOS_BFMyFlow", "select 1", "bar tbStartFlow", "close"));
            // Inside a console tab the same button is tried three times: with no selection, with
            // two rows, and with one row but no add right. Each try gives its own refusal.
            List<string> lines = Play(InTab + "BOS_BFMyFlow", "bar tbStartFlow", "select 1 2", "bar tbStartFlow", "select 1", "bar tbStartFlow");
            Assert.Contains("message(Error): 请选中要发起的流程!", lines);
            Assert.Contains("message(Error): 不支持批量发起流程，请选中一条流程进行发起!", lines);
            Assert.Contains("message(Notice): 没有“销售订单”的新增权限，不允许发起流程", lines);
            // The window from the previous call is still open with row 1 selected. After the
            // grant, the entry bill opens with the published bill type and flow version.
            Assert.Contains("form shown: MF_SaleOrder {billType=BT1, bflowId=V1}", Play("grant MF_SaleOrder " + AddRight, "bar tbStartFlow", "close"));
            // Double-clicking a row also starts its flow. Entry 2 has no bill type stored, so only
            // bflowId is passed.
            Assert.Contains("form shown: MF_PurOrder {bflowId=V2}", Play("select 2", "dblclick"));
        }

        [Fact]
        public void AddFavouriteKeepsPublishedFlowsOnceForTheCurrentUser()
        {
            Seed();
            // Adds entry 9 under the sales publish record. This gives the list a row that can then
            // be deleted underneath it.
            Play("sql INSERT INTO T_BF_PUBLISHENTRY (FENTRYID, FID, FNAME, FBFVERSIONID, FBILLTYPEID) SELECT 9, FID, '旧流程', 'V1', ' ' FROM T_BF_PUBLISH WHERE FENTRYFORMID = 'MF_SaleOrder'");
            // Row 9 is selected and then removed from the table, so the first add fails. Rows 1
            // and 2 are then added twice, and both adds report success.
            List<string> lines = Play("open BOS_BFMyFlow", "select 9", "sql DELETE FROM T_BF_PUBLISHENTRY WHERE FENTRYID = 9", "bar tbAddFavourite", "select 1 2", "bar tbAddFavourite", "bar tbAddFavourite");
            Assert.Equal(new[] { "message(Notice): 添加收藏失败！", "message(Notice): 添加收藏成功！", "message(Notice): 添加收藏成功！" }, lines.Where(l => l.StartsWith("message")));
            // Even after two successful adds of the same rows, the favourite list holds each flow
            // once.
            Assert.Contains("rows: 2", Play("open BOS_BFMyFavourite"));
            // Favourites are kept per user, so another user's list is empty.
            Assert.Contains("rows: 0", Play("user 100002", "open BOS_BFMyFavourite"));
        }

        [Fact]
        public void DelFavouriteRemovesOnlyTheUsersOwnAndRefreshesTheList()
        {
            Seed();
            // Favourites 7 and 9 belong to user 100001 and favourite 8 to user 100002.
            Play("sql INSERT INTO T_BF_FAVOURITE (FID, FUSERID, FFLOWID, FNAME, FENTRYFORMID, FBFVERSIONID) VALUES (7, 100001, 1, '销售流程', 'MF_SaleOrder', 'V1'), (8, 100002, 2, '采购流程', 'MF_PurOrder', 'V2'), (9, 100001, 2, '采购流程', 'MF_PurOrder', 'V2')");
            // Favourite 9 is deleted from the table while the list still shows it, so deleting it
            // from the list reports failure.
            List<string> lines = Play("open BOS_BFMyFavourite", "select 9", "sql DELETE FROM T_BF_FAVOURITE WHERE FID = 9", "bar tbDelFavourite");
            Assert.Contains("message(Notice): 删除收藏失败！", lines);
            lines = Play("select 7", "bar tbDelFavourite");
            // After favourite 7 is deleted, the refreshed list has no rows, because 8 belongs to
            // the other user and 9 is already gone. The refresh is printed before the success
            // notice.
            Assert.Equal(new[] { "rows: 0", "message(Notice): 删除收藏成功！" }, lines.Where(l => l.StartsWith("rows") || l.StartsWith("message")));
        }

        [Fact]
        public void FlowChartShowsTheTrackFormWithTheVersionInTheSession()
        {
            Seed();
            // The first click has no selection and errors. With entry 1 selected, the track form
            // opens and the session holds V1 as the only flow id, with an empty instance list.
            List<string> lines = Play(InTab + "BOS_BFMyFlow", "bar tbFlowChat", "select 1", "bar tbFlowChat", "show");
            Assert.Contains("message(Error): 请选中要查看流程图的流程!", lines);
            Assert.Contains("form shown: BOS_TrackResultForm {}", lines);
            Assert.Contains("session ViewBusinessFlowParameter={\"FlowIds\":[\"V1\"],\"Instances\":[]}", lines);
        }

        [Fact]
        public void ListSortsByEntryFormNameAndHidesStartForTheAdministrator()
        {
            Seed();
            List<string> lines = Play("open BOS_BFMyFlow", "show");
            // Rows come out as 2 then 1, ordered by entry form name rather than by entry id.
            // Substring(0, 5) keeps just "row N".
            Assert.Equal(new[] { "row 2", "row 1" }, lines.Where(l => l.StartsWith("row ")).Select(l => l.Substring(0, 5)));
            // The default script user gets no tbStartFlow control line at all, while user 1 sees
            // the button hidden.
            Assert.DoesNotContain(lines, l => l.StartsWith("control tbStartFlow"));
            Assert.Contains("control tbStartFlow: hidden text=发起流程", Play("user 1", "open BOS_BFMyFlow", "show"));
        }

        [Fact]
        public void ChartViewerRewritesTheVersionsChartAndClosesWithoutAnId()
        {
            Seed();
            // V1's chart is shown with the newline turned into a space and each BusinessFlow
            // attribute name changed to its Workflow counterpart.
            Assert.Contains("control FWorkflowChart: value=<C WorkflowElementTypeId=\"B\"> <L RefWorkflowElementId=\"N1\" WorkflowElementClass=\"X\"/></C>",
                Play("open BOS_BFViewFlowChart flowid=V1", "show", "close"));
            // An unknown version id still shows the chart control; its value is not checked.
            Assert.Contains("control FWorkflowChart:", Play("open BOS_BFViewFlowChart flowid=V9", "show", "close"));
            // Without a flowid parameter, the single open line is enough for the form to open,
            // report the missing id and close itself.
            Assert.Equal(new[] { "opened: BOS_BFViewFlowChart", "message(Error): 业务流程图内码是必须传入的参数!", "close: BOS_BFViewFlowChart" }, Play("open BOS_BFViewFlowChart"));
        }

        [Fact]
        public void ConvertRuleImportPassesTheChosenFlowOrNull()
        {
            Seed();
            // The first import click has no flow chosen. The second comes after choosing P1, which
            // is inserted just before the form opens.
            List<string> lines = Play("sql INSERT INTO T_BF_PROCDEF (FID, FNUMBER, FNAME) VALUES ('P1', 'BF001', '销售流程')", "open BOS_BFConvertRuleImport", "click FSPLITCONVERTRULE", "set FConvertFlow P1", "click FSPLITCONVERTRULE");
            // SplitConvertRule receives null and then P1, and each run ends with the same
            // completion notice.
            Assert.Equal(new[] { "service: ConvertServiceHelper.SplitConvertRule(null)", "message(Notice): 转换规则导入完成。",
                "service: ConvertServiceHelper.SplitConvertRule(P1)", "message(Notice): 转换规则导入完成。" }, lines.Where(l => l.StartsWith("service") || l.StartsWith("message")));
        }

        [Fact]
        public void FlowDialogShowsAndReturnsTheEditedFlowAndCancelReturnsNothing()
        {
            Seed();
            // Input flow BF001 for MF_SaleOrder. The dialog then changes its display name and
            // entry bill.
            var flow = new FlowExtend { Number = "BF001", ObjectTypeId = "MF_SaleOrder", Name = new LocaleValue("销售流程") };
            List<string> lines = Play("open BOS_BFDesignFlow " + Input(flow), "show", "set FDisplayName 采购流程", "set FEntryBill MF_PurOrder", "bar tbSave");
            // The entry bill is shown as form id plus form name, and the custom-variables tab is
            // hidden.
            Assert.Contains("value FEntryBill=MF_SaleOrder 销售订单", lines);
            Assert.Contains("control FTab_Variables: hidden text=自定义变量", lines);
            FlowExtend saved = Returned<FlowExtend>(lines);
            // The number is kept as it was, while the name and entry bill take the edited values.
            Assert.Equal(new[] { "BF001", "采购流程", "MF_PurOrder" }, new[] { saved.Number, saved.Name.ToString(), saved.ObjectTypeId });
            // Cancel closes the dialog without a return line.
            Assert.DoesNotContain(Play("open BOS_BFDesignFlow " + Input(flow), "bar tbCancel"), l => l.StartsWith("return"));
        }

        [Fact]
        public void NodeDialogRefusesANodeWithoutAFormAndReturnsTheEditedNode()
        {
            Seed();
            // The node is an entry node, so its form field is disabled and the attempt to clear it
            // only prints "disabled: FFormId"; the flow-id control is hidden.
            var node = new NodeExtend { IsEntryNode = true, Node = new BillNodeElement { Id = "N1", FormId = "MF_SaleOrder", DisplayName = new LocaleValue("订单") } };
            List<string> lines = Play("open BOS_BFDesignNode " + Input(node), "show", "set FFormId \"\"", "close");
            Assert.Contains("value FDisplayName=订单", lines);
            Assert.Contains("control FFormId: disabled", lines);
            Assert.Contains("control FBusinessFlowId: hidden", lines);
            Assert.Contains("disabled: FFormId", lines);
            // The same node as a non-entry node: the form can now be cleared, so save refuses with
            // a notice and returns nothing.
            node.IsEntryNode = false;
            lines = Play("open BOS_BFDesignNode " + Input(node), "set FFormId \"\"", "bar tbSave");
            Assert.Contains("message(Notice): 请选择节点单据。", lines);
            Assert.DoesNotContain(lines, l => l.StartsWith("return"));
            // After the refusal the dialog is still open, so this call continues it. Choosing
            // MF_PurOrder also sets the display name to that form's name, 采购订单, and the terminate
            // flag comes back true.
            var saved = (BillNodeElement)Returned<NodeExtend>(Play("set FFormId MF_PurOrder", "set FIsTerminateBusiness true", "bar tbSave")).Node;
            Assert.Equal(new object[] { "MF_PurOrder", "采购订单", true }, new object[] { saved.FormId, saved.DisplayName.ToString(), saved.IsTerminateBusiness });
        }

        [Fact]
        public void LineDialogTurnsPlaceholdersIntoNamesAndBackWithRulesAndReceivers()
        {
            Seed();
            // Two users, one role and three write-back rules. R3 has a different forbid status, so
            // the rule lookup filter leaves it out.
            Play("sql INSERT INTO T_SEC_USER (FUSERID, FNAME) VALUES (100001, '张三'), (100002, '李四')", "sql INSERT INTO T_SEC_ROLE (FROLEID, FNAME) VALUES (5, '销售员')",
                "sql INSERT INTO T_BF_WRITEBACKRULE (FID, FNAME, FFORBIDSTATUS) VALUES ('R1', '数量反写', 'A'), ('R2', '金额反写', 'A'), ('R3', '禁用的', 'B')");
            // The line runs from MF_SaleOrder into flow V2, whose entry form is MF_PurOrder, and
            // already uses rule R1.
            var line = new LineExtend { SourceFormId = "MF_SaleOrder", TargetFlowId = "V2", Line = new LineElement { Id = "L1", WriteBackRuleIdString = "R1" } };
            // The title is stored with the field key FBillNo, and the dialog displays the field's
            // name in its place.
            line.Line.Message.Title = new StringInArgument { Expression = new ConstExpression("单据{FBillNo}已下推") };
            // One user receiver and one role receiver, so the participant tree shows a count of
            // one under each node.
            line.Line.Message.Receivers.Add(new UserMember { Id = "U0", UserId = "100001" });
            line.Line.Message.Receivers.Add(new RoleMember { Id = "U0", RoleId = "5" });
            // Shows the dialog, selects the roles node, shows again, then opens the write-back
            // rule lookup.
            List<string> lines = Play("open BOS_BFDesignLine " + Input(line), "show", "node FRoles", "show", "f7 FWritebackRule");
            Assert.Contains("value FTargetFormId=MF_PurOrder 采购订单", lines);
            Assert.Contains("value FTitle=单据{单据编号}已下推", lines);
            Assert.Contains("  0: FWritebackRule=R1 数量反写", lines);
            Assert.Contains("control FTreeParticipantType: node FUsers(用户(1)) node FRoles(角色(1))", lines);
            // The lookup keeps rules with status A and excludes the ones already on the line. That
            // leaves only R2 as a row: R1 is in use and R3 has status B.
            Assert.Contains("lookup: BF_WBRuleLookup {filter=(FForbidStatus = 'A') AND (FId NOT IN ('R1'))}", lines);
            Assert.Equal(new[] { "row R2" }, lines.Where(l => l.StartsWith("row ")).Select(l => l.Substring(0, 6)));
            // Content is typed with field names. Rule row 0 is switched to R2, a second user row
            // is added on row 1, and the jump flag is set before saving.
            lines = Play("set FContent \"销售员{销售员}，图片{图片}\"", "set FWritebackRule R2 0", "node FUsers", "row FUsers 0", "op NewEntry", "set FBaseUser 100002 1", "set FIsJump true", "bar tbSave");
            LineElement saved = Returned<LineExtend>(lines).Line;
            // On save the names turn back into keys: {销售员} becomes {FSalerId}, and the image
            // field's {图片} placeholder is dropped. The title returns to its stored form.
            Assert.Equal(new object[] { "R2", true, "单据{FBillNo}已下推", "销售员{FSalerId}，图片" }, new object[] { saved.WriteBackRuleIdString, saved.IsJumpLine,
                ((ConstExpression)saved.Message.Title.Expression).ConstStorage.GetValue(), ((ConstExpression)saved.Message.Content.Expression).ConstStorage.GetValue() });
            // Receivers come back users first and then roles: the existing 100001, the added
            // 100002, then role 5.
            Assert.Equal(new[] { "U:100001", "U:100002", "R:5" }, saved.Message.Receivers.Select(m => m is UserMember u ? "U:" + u.UserId : "R:" + ((RoleMember)m).RoleId));
            // Cancel on a fresh copy of the same line returns nothing.
            Assert.DoesNotContain(Play("open BOS_BFDesignLine " + Input(line), "bar tbCancel"), l => l.StartsWith("return"));
        }
    }
}
