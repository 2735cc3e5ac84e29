/*
 * Edits one business-flow line: its name, jump flag, write-back rules, and a message with a title,
 * a body, and user and role receivers. OnInitialize builds _designDynamicTextData from the source
 * form's main-entity fields. AfterCreateNewData copies the line into the model, AfterBindData
 * hands the field list to the title and content controls, and GetValue writes the model back onto
 * the line. Message text is shown with field display names inside braces but stored with field
 * keys, and the two conversion methods translate between them through the same list. A participant
 * tree switches between the user and role grids and shows how many rows in each are filled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.BusinessFlow;
using Kingdee.BOS.Core.BusinessFlow.Extend;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.Operation;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.InventoryCheck.PlugIn;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Designer
{
    [Description("业务流程-线编辑界面")]
    public class DesignLineEdit : DesignBaseEdit<LineExtend>
    {
        private const string WRITEBACKENTITY_KEY = "FEntityWriteBack";

        /// <summary>
        /// Used as an entry key, a panel control key and a participant tree node id, which is how
        /// TreeNodeClick turns a clicked node into the panel it shows.
        /// </summary>
        private const string USERENTITY_KEY = "FUsers";

        private const string ROLEENTITY_KEY = "FRoles";

        /// <summary>
        /// Stays null until InitParticipantTree runs, so RefreshParticipantTree does nothing before
        /// the tree has been built.
        /// </summary>
        private TreeNode userNode;

        private TreeNode roleNode;

        /// <summary>
        /// Gets every main-entity field that InitDynamicTextData visits, except base data fields
        /// with no lookup object, which it removes again.
        /// </summary>
        private List<Field> _fieldList;

        /// <summary>
        /// Default title and body, used only when the form opens without a line element.
        /// </summary>
        private string _message = ResManager.LoadKDString("您收到一条消息，请查阅。", "002546030023153", SubSystemType.NCP);

        /// <summary>
        /// Each entry is [entity label, field key, display name in the user's locale, "BillHead"],
        /// with a participant type appended as a fifth item for base data fields; index 1 and index
        /// 2 are what the conversion methods match on.
        /// </summary>
        private JSONArray _designDynamicTextData = new JSONArray();

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // This must run first, because SetDynamicText and both conversion methods read the
            // list it fills.
            InitDynamicTextData();
        }

        public override void AfterCreateNewData(EventArgs e)
        {
            // With no element, only the default message is filled in, and the write-back and
            // receiver grids stay empty.
            if (BFElement == null)
            {
                Model.SetValue("FTitle", _message);
                Model.SetValue("FContent", _message);
                return;
            }
            Model.SetValue("FName", BFElement.Line.DisplayName);
            Model.SetValue("FIsJump", BFElement.Line.IsJumpLine);
            // A direct target form wins; otherwise the entry form of the target flow's version is
            // looked up, and if neither is set the field is left blank.
            if (!string.IsNullOrWhiteSpace(BFElement.TargetFormId))
            {
                Model.SetValue("FTargetFormId", BFElement.TargetFormId);
            }
            else if (!string.IsNullOrWhiteSpace(BFElement.TargetFlowId))
            {
                string nextFormId = BusinessFlowServiceHelper.GetFlowVersionEntryFormId(this.Context, BFElement.TargetFlowId);
                Model.SetValue("FTargetFormId", nextFormId);
            }
            // The grids are filled after the scalar fields; BindMessageGrid's tree refresh has no
            // effect until the tree exists.
            BindWriteBackGrid();
            BindMessageGrid();
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            SetDynamicText();
            // Both panels are hidden and the user panel is then shown, so the user grid is the
            // default view.
            SetPanelVisible();
            View.GetControl(USERENTITY_KEY).Visible = true;
        }

        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            if (StringUtils.EqualsIgnoreCase(e.FieldKey, "FWritebackRule"))
            {
                // Limits the lookup to rules with status 'A' and leaves out rules already in the
                // grid; rows with no rule are skipped when collecting ids.
                e.ListFilterParameter.Filter = StringUtils.JoinFilterString(e.ListFilterParameter.Filter, " FForbidStatus = 'A' ", "AND");
                DynamicObjectCollection writeBackCollection = Model.GetEntityDataObject(View.BusinessInfo.GetEntity(WRITEBACKENTITY_KEY));
                object[] writeBackIds = (from o in writeBackCollection.Where(delegate (DynamicObject o)
                {
                    return (DynamicObject)o["FWritebackRule"] != null;
                })
                                         select ((DynamicObject)o["FWritebackRule"])["Id"]).ToArray();
                if (writeBackIds.Length > 0)
                {
                    // Ids are quoted with single quotes doubled, so ids 100 and 101 give the
                    // filter FId NOT IN ('100','101').
                    string ids = string.Join(",", writeBackIds.Select((object t) => "'" + t.ToString().Replace("'", "''") + "'"));
                    e.ListFilterParameter.Filter = StringUtils.JoinFilterString(e.ListFilterParameter.Filter, $"FId NOT IN ({ids})", "AND");
                }
            }
        }

        protected override bool GetValue()
        {
            // Copies the name, jump flag, rule ids and message onto the line and always reports
            // success, since there is no check that can fail here.
            LineElement line = BFElement.Line;
            line.DisplayName = (LocaleValue)Model.GetValue("FName");
            line.IsJumpLine = (bool)Model.GetValue("FIsJump");
            GetWriteBackRuleData(line);
            GetMessageData(line);
            return true;
        }

        public override List<TreeNode> GetTreeViewData(TreeNodeArgs treeNodeArgs)
        {
            TreeView treeview = View.GetControl<TreeView>("FTreeParticipantType");
            // Returns null when the form has no participant tree control.
            if (treeview == null)
            {
                return null;
            }
            treeview.SetRootVisible(isShow: false);
            treeview.SetExpanded(isExpand: true);
            treeview.InvokeControlMethod("ExpandTree");
            // A new tree is built on every call, which also replaces the userNode and roleNode
            // that later refreshes update.
            List<TreeNode> tree = InitParticipantTree();
            tree.ForEach(delegate (TreeNode p)
            {
                treeview.InvokeControlMethod("ExpandNode", p.id);
            });
            return tree;
        }

        public override void TreeNodeClick(TreeNodeArgs e)
        {
            base.TreeNodeClick(e);
            string nodeId = e.NodeId;
            // These ids are grouping nodes with no panel of their own, so clicking them changes
            // nothing.
            if (nodeId == "root" || nodeId == "baseNode" || nodeId == "variableNode")
            {
                return;
            }
            // Hides both panels and then shows the control whose key equals the node id, FUsers or
            // FRoles.
            SetPanelVisible();
            Control control = View.GetControl(nodeId);
            if (control != null)
            {
                control.Visible = true;
            }
            // The counts are recomputed on every click, so grid edits show up in the node labels.
            RefreshParticipantTree();
        }

        private void SetPanelVisible()
        {
            View.GetControl(USERENTITY_KEY).Visible = false;
            View.GetControl(ROLEENTITY_KEY).Visible = false;
        }

        private List<TreeNode> InitParticipantTree()
        {
            List<TreeNode> tree = new List<TreeNode>();
            TreeNode baseNode = new TreeNode
            {
                id = "baseNode",
                text = ResManager.LoadKDString("基础资料", "002546030019177", SubSystemType.NCP)
            };
            userNode = new TreeNode
            {
                id = USERENTITY_KEY,
                text = ResManager.LoadKDString("用户", "002546030019180", SubSystemType.NCP),
                parentid = "root"
            };
            roleNode = new TreeNode
            {
                id = ROLEENTITY_KEY,
                text = ResManager.LoadKDString("角色", "002546030019183", SubSystemType.NCP),
                parentid = "root"
            };
            baseNode.children.Add(userNode);
            baseNode.children.Add(roleNode);
            tree.Add(baseNode);
            RefreshParticipantTree();
            return tree;
        }

        private void RefreshParticipantTree()
        {
            if (userNode != null)
            {
                // The labels are rebuilt from the current grid counts, so two filled user rows
                // give the user label followed by "(2)", and RefreshNode sends both nodes to the
                // client.
                TreeView treeview = View.GetControl<TreeView>("FTreeParticipantType");
                //用户节点
                userNode.text = ResManager.LoadKDString("用户(", "002546030019186", SubSystemType.NCP) + GetUserCount() + ")";
                //角色节点
                roleNode.text = ResManager.LoadKDString("角色(", "002546030019189", SubSystemType.NCP) + GetRoleCount() + ")";
                treeview.RefreshNode(USERENTITY_KEY, userNode);
                treeview.RefreshNode(ROLEENTITY_KEY, roleNode);
            }
        }

        private int GetUserCount()
        {
            int userCount = 0;
            // Counts only rows that hold a user; three rows with one left blank give 2.
            int rowCount = View.Model.GetEntryRowCount(USERENTITY_KEY);
            for (int i = 0; i < rowCount; i++)
            {
                if (View.Model.GetValue("FBaseUser", i) is DynamicObject)
                {
                    userCount++;
                }
            }
            return userCount;
        }

        private int GetRoleCount()
        {
            int roleCount = 0;
            // Same rule for roles: rows without a role are not counted.
            int rowCount = View.Model.GetEntryRowCount(ROLEENTITY_KEY);
            for (int i = 0; i < rowCount; i++)
            {
                if (View.Model.GetValue("FBaseRole", i) is DynamicObject)
                {
                    roleCount++;
                }
            }
            return roleCount;
        }

        private void GetWriteBackRuleData(LineElement line)
        {
            // Ids are kept in grid order and joined with commas, and an empty grid gives an empty
            // string.
            int entryRowCount = Model.GetEntryRowCount(WRITEBACKENTITY_KEY);
            List<string> writeBackIds = new List<string>();
            for (int i = 0; i < entryRowCount; i++)
            {
                DynamicObject dynamicObject = Model.GetValue("FWritebackRule", i) as DynamicObject;
                if (dynamicObject != null)
                {
                    writeBackIds.Add(dynamicObject["Id"].ToString());
                }
            }
            line.WriteBackRuleIdString = string.Join(",", writeBackIds);
        }

        private void GetMessageData(LineElement line)
        {
            // The title and body are converted from display-name placeholders to field-key
            // placeholders before they are stored.
            line.Message.Title = GetConstArgumentForDynamicText<StringInArgument>("FTitle");
            line.Message.Content = GetConstArgumentForDynamicText<StringInArgument>("FContent");
            List<Member> receivers = new List<Member>();
            int entryRowCount = Model.GetEntryRowCount(USERENTITY_KEY);
            for (int i = 0; i < entryRowCount; i++)
            {
                // The member Id is "U" plus the grid row index, so blank rows leave gaps; filled
                // rows 0 and 2 give U0 and U2.
                if (Model.GetValue("FBaseUser", i) is DynamicObject user)
                {
                    receivers.Add(new UserMember
                    {
                        Id = "U" + i,
                        UserId = user["Id"].ToString()
                    });
                }
            }
            // Roles are added after all users, with Ids made from "R" and the row index.
            entryRowCount = Model.GetEntryRowCount(ROLEENTITY_KEY);
            for (int j = 0; j < entryRowCount; j++)
            {
                if (Model.GetValue("FBaseRole", j) is DynamicObject role)
                {
                    receivers.Add(new RoleMember
                    {
                        Id = "R" + j,
                        RoleId = role["Id"].ToString()
                    });
                }
            }
            line.Message.Receivers = receivers;
        }

        private void BindWriteBackGrid()
        {
            // Nothing is inserted when the line has no rule ids.
            if (BFElement.Line.WriteBackRuleIds.Count == 0)
            {
                return;
            }
            string writeBackField = "FWritebackRule";
            BaseDataField writeBackFieldObject = Model.BillBusinessInfo.GetField(writeBackField) as BaseDataField;
            // Rule records are loaded by id, using the object type of the form that the rule field
            // looks up.
            DynamicObject[] writeBackRules = BusinessDataServiceHelper.Load(View.Context, BFElement.Line.WriteBackRuleIds.ToArray(), writeBackFieldObject.RefFormDynamicObjectType);
            if (writeBackRules == null)
            {
                return;
            }
            foreach (DynamicObject writeBackRule in writeBackRules)
            {
                // Each rule is inserted at row 0, so the grid shows them in reverse load order;
                // rules A, B, C appear as C, B, A.
                Model.InsertEntryRow(WRITEBACKENTITY_KEY, 0);
                Model.SetValue(writeBackField, writeBackRule, 0);
            }
        }

        private void BindMessageGrid()
        {
            if (BFElement.Line.Message == null)
            {
                return;
            }
            // The stored key placeholders are turned back into display names for editing.
            SetConstArgumentForDynamicText("FTitle", BFElement.Line.Message.Title);
            SetConstArgumentForDynamicText("FContent", BFElement.Line.Message.Content);
            // Only user and role members are placed in grids; any other member type is skipped,
            // and each insert at row 0 reverses the stored order.
            foreach (Member receiver in BFElement.Line.Message.Receivers)
            {
                if (receiver is UserMember userMember)
                {
                    Model.InsertEntryRow(USERENTITY_KEY, 0);
                    Model.SetValue("FBaseUser", userMember.UserId, 0);
                }
                else if (receiver is RoleMember roleMember)
                {
                    Model.InsertEntryRow(ROLEENTITY_KEY, 0);
                    Model.SetValue("FBaseRole", roleMember.RoleId, 0);
                }
            }
            RefreshParticipantTree();
        }

        private void SetDynamicText()
        {
            // Both controls get the same field list, which they offer as placeholders to insert.
            WorkflowDynamicText title = View.GetControl<WorkflowDynamicText>("FTitle");
            WorkflowDynamicText content = View.GetControl<WorkflowDynamicText>("FContent");
            title.SetPropertyData(_designDynamicTextData);
            content.SetPropertyData(_designDynamicTextData);
        }

        private void InitDynamicTextData()
        {
            // With no source form, or if its metadata does not load, the list stays empty and
            // _fieldList stays null.
            if (String.IsNullOrEmpty(BFElement.SourceFormId)) { return; }
            FormMetadata formMetaData = MetaDataServiceHelper.Load(View.Context, BFElement.SourceFormId, true) as FormMetadata;
            if (formMetaData == null) { return; }
            _fieldList = new List<Field>();
            var entries = formMetaData.BusinessInfo.Entrys;
            // Only main-entity type entities are read; the first entity is labelled as the bill
            // header and any later ones as sub-headers.
            for (int i = 0; i < entries.Count; ++i)
            {
                Entity entity = entries[i];
                if (entity.EntityType == EntityType.MainEntity)
                {
                    var fields = entity.Fields;
                    foreach (var field in fields)
                    {
                        //格式：实体.字段ID.字段显示名.类型
                        JSONArray fieldInfo = new JSONArray();
                        string entityName = i == 0 ? ResManager.LoadKDString("单据头字段", "002546030019192", SubSystemType.NCP) : ResManager.LoadKDString("子单据头字段", "002546030019195", SubSystemType.NCP);
                        fieldInfo.Add(entityName);
                        fieldInfo.Add(field.Key);
                        fieldInfo.Add(field.Name[View.Context.UserLocale.LCID]);
                        fieldInfo.Add("BillHead");
                        _fieldList.Add(field);
                        // Proxy fields, image fields and fields with no FieldName are not offered
                        // as placeholders.
                        if (field is ProxyField == false
                            && field is ImageField == false
                            && string.IsNullOrEmpty(field.FieldName) == false)
                        {
                            // A base data field whose lookup form is not one of the four checked
                            // below keeps OptionalUser.
                            ParticipantType participantType = ParticipantType.OptionalUser;
                            if (field is BaseDataField baseDataField)
                            {
                                if(baseDataField.LookUpObject == null)
                                {
                                    _fieldList.Remove(field);
                                    continue;
                                }
                                if (baseDataField.LookUpObject.FormId == "SEC_User")
                                {
                                    participantType = ParticipantType.SpecificUser;
                                }
                                else if (baseDataField.LookUpObject.FormId == "BD_NEWSTAFF")
                                {
                                    participantType = ParticipantType.Staff;
                                }
                                else if (baseDataField.LookUpObject.FormId == "HR_ORG_HRPOST")
                                {
                                    participantType = ParticipantType.Position;
                                }
                                else if (baseDataField.LookUpObject.FormId == "BD_Contact")
                                {
                                    participantType = ParticipantType.Contacts;
                                }
                                fieldInfo.Add(participantType);
                            }
                            _designDynamicTextData.Add(fieldInfo);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 设置常量Argument
        /// </summary>
        protected void SetConstArgumentForDynamicText(string dynamicField, Argument val)
        {
            // A null argument leaves the field's current value in place.
            if (val == null)
            {
                return;
            }
            // The argument is expected to hold a constant expression whose stored value is a
            // string in key form.
            ConstExpression exp = val.Expression as ConstExpression;
            string data = DynamicTextRunTimeToDesigner(exp.ConstStorage.GetValue() as string);
            View.Model.SetValue(dynamicField, data);
        }

        /// <summary>
        /// 获取常量Argument
        /// </summary>
        protected TArg GetConstArgumentForDynamicText<TArg>(string dynamicField) where TArg : Argument, new()
        {
            var field = View.BusinessInfo.GetField(dynamicField);
            object result;
            // For a base data field, the raw referenced id is read from the data object instead of
            // the referenced record.
            if (field is BaseDataField baseDataField)
            {
                result = baseDataField.RefIDDynamicProperty.GetValue(View.Model.DataObject);
            }
            else
            {
                result = View.Model.GetValue(dynamicField);
            }

            // A value that is not a string converts to an empty string.
            var data = DynamicTextDesignToRunTime(result as string);
            ConstExpression exp = new ConstExpression(data);
            TArg arg = new TArg();
            arg.Expression = exp;
            return arg;
        }

        /// <summary>
        /// 格式化动态文本输出 {表头名称}->{表头ID} 格式
        /// </summary>
        /// <param name="dynamicText">动态文本参数</param>
        /// <returns></returns>
        protected string DynamicTextDesignToRunTime(string dynamicText)
        {
            // Null, empty or whitespace-only text returns an empty string.
            if (string.IsNullOrWhiteSpace(dynamicText)) return string.Empty;
            string data = "";
            // The text is split on '{'. In each piece, the text before the first '}' is the
            // display name, and the rest, starting with '}', is kept: "Order {Bill No} saved"
            // becomes "Order " + "{" + key + "} saved".
            string[] texts = dynamicText.Split('{');
            foreach (string item in texts)
            {
                if (item.Contains('}'))
                {
                    string placeholder = item.Substring(0, item.IndexOf('}'));
                    string remainText = item.Substring(item.IndexOf('}'));
                    foreach (JSONArray field in _designDynamicTextData)
                    {
                        if (field[2].ToString() == placeholder)
                        {
                            // The first entry whose display name matches wins; if no entry
                            // matches, the whole piece, including the text after its brace, is not
                            // added.
                            data = data + "{" + field[1] + remainText;
                            break;
                        }
                    }
                }
                else
                {
                    data += item;
                }
            }

            return data;
        }

        /// <summary>
        /// 格式化动态文本输入 {表头ID}->{表头名称} 格式
        /// </summary>
        /// <param name="dynamicText">动态文本参数</param>
        /// <returns></returns>
        protected string DynamicTextRunTimeToDesigner(string dynamicText)
        {
            // This is the reverse of DynamicTextDesignToRunTime: it splits on '{', matches the
            // text before '}' against field keys, and writes display names. "{FBillNo} saved"
            // becomes "{" + display name + "} saved" when that key is in the list.
            string data = "";
            string[] texts = dynamicText.Split('{');
            foreach (string item in texts)
            {
                if (item.Contains('}'))
                {
                    string placeholder = item.Substring(0, item.IndexOf('}'));
                    string remainText = item.Substring(item.IndexOf('}'));
                    foreach (JSONArray field in _designDynamicTextData)
                    {
                        if (field[1].ToString() == placeholder)
                        {
                            data = data + "{" + field[2] + remainText;
                            break;
                        }
                    }
                }
                else
                {
                    data += item;
                }
            }

            return data;
        }
    }
}
