/*
 * Finds the documents that follow one given bill in the business flow. It adds one toolbar button
 * per target form type, with a count in the caption, and opens a filtered list of that type's
 * targets as a tab in the FBillTab container when the button is clicked. OnInitialize reads the
 * bill from custom parameters into _listSelectedRow and _ids. AfterBindData runs RelationQuery,
 * which fills _dicFormData, and then lists the bill in FBillNOEntity. ShowTargetFormTab records
 * each opened tab's index in _formBillList, and CloseFun keeps those indexes in step when a tab
 * closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.BarElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;


namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Instances
{
    /// <summary>
    /// The fields carry state from OnInitialize through AfterBindData to later toolbar clicks and
    /// tab closings, so they live for the whole form session.
    /// </summary>
    [HotUpdate]
    [Description("业务流关联查询")]
    public class RelationQueryEdit:AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// 源单标识
        /// </summary>
        string _billFormId = string.Empty;

        /// <summary>
        /// 目标单标示
        /// </summary>
        string _targetFormId = string.Empty;

        /// <summary>
        /// 源单单据体Key
        /// </summary>
        string _entityKey = string.Empty;

        /// <summary>
        /// 选中源单行信息
        /// </summary>
        ListSelectedRow[] _listSelectedRow;

        /// <summary>
        /// 源单内码Id
        /// </summary>
        long[] _ids;

        /// <summary>
        /// 目标单据TabId
        /// </summary>
        string _tabShowFormId = string.Empty;

        /// <summary>
        /// 目标单据信息：单据标识、
        /// </summary>
        Dictionary<string, List<TargetEntityInfo>> _dicFormData = new Dictionary<string, List<TargetEntityInfo>>();

        /// <summary>
        /// 已显示目标单据列表
        /// </summary>
        Dictionary<string, int> _formBillList = new Dictionary<string, int>();
       
        /// <summary>
        /// 初始化事件
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            // Only one row is built, from the custom parameters BillId, BillFormId and BillNo,
            // with row index 0.
            _listSelectedRow = new ListSelectedRow[]
            {
               
            new ListSelectedRow(e.Paramter.GetCustomParameter("BillId") as string, "", 0, e.Paramter.GetCustomParameter("BillFormId") as string)
	{
		BillNo = e.Paramter.GetCustomParameter("BillNo") as string
	}
            };

            _billFormId = _listSelectedRow[0].FormID;
            _entityKey = _listSelectedRow[0].EntryEntityKey;
            // Whether the row has an entry key decides if ids are header keys or entry keys, and
            // the same choice is repeated when the grid is filled.
            if (string.IsNullOrWhiteSpace(_entityKey))
            {
                // A null key converts to 0, and a non-numeric key makes Convert.ToInt64 throw.
                _ids = _listSelectedRow.Select(t => Convert.ToInt64(t.PrimaryKeyValue)).ToArray();
            }
            else
            {
                _ids = _listSelectedRow.Select(t => Convert.ToInt64(t.EntryPrimaryKeyValue)).ToArray();
            }

        }


        /// <summary>
        /// 数据包含模型赋值完成后触发。
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
   
            // The query runs first so the toolbar buttons exist before the grid is filled; it may
            // also show an error and return early, and the grid is still filled afterwards.
            RelationQuery();
                       

            foreach (var row in _listSelectedRow )
            {
                // The count is read before the row is created, so it is the new row's index: an
                // empty grid gives index 0.
                int rowIndex = Model.GetEntryRowCount("FBillNOEntity");
                Model.CreateNewEntryRow("FBillNOEntity");
                if (string.IsNullOrWhiteSpace(row.EntryEntityKey))
                {
                    Model.SetValue("FBillId", row.PrimaryKeyValue, rowIndex);

                }
                else
                {
                    Model.SetValue("FBillId", row.EntryPrimaryKeyValue, rowIndex);
                }
                Model.SetValue("FBillNO", row.BillNo, rowIndex);
                
            }
            // The grid is refreshed once after all values are set, so the new rows appear.
            View.UpdateView("FBillNOEntity");

        }
        
        /// <summary>
        /// 菜单项单击事件。
        /// </summary>
        /// <param name="e"></param>
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            // Only keys of buttons added by RelationQuery are in _dicFormData, so every other
            // toolbar item is ignored here.
            if (_dicFormData.ContainsKey(e.BarItemKey))
            {
                ShowTargetFormTab(e.BarItemKey);
            }
            
        }

        /// <summary>
        /// 显示目标单据Tab页
        /// </summary>
        /// <param name="formId"></param>
        private void ShowTargetFormTab(string formId)
        {
            List<TargetEntityInfo > targetEntityInfo = _dicFormData[formId];
            if (targetEntityInfo.Count == 0)
            {
                return;
            }
            // A form that is already open is brought forward by selecting its tab instead of
            // opening a second copy.
            if (_formBillList.ContainsKey(formId))
            {
                View.GetControl<TabControl>("FBillTab").SelectedIndex = _formBillList[formId];
                return;
            }
            // Target ids become a comma list, for example targets 101 and 102 give "101,102".
            string ids = string.Join(",", targetEntityInfo.Select(t => t.TargetId));
            var businessInfo = ((FormMetadata) MetaDataServiceHelper.Load(Context, formId, true)).BusinessInfo;
            IRegularFilterParameter regularFilter = new ListRegularFilterParameter();
                // The first target's entity key is used for the whole group; an empty key means
                // the header entity.
                string entityKey = targetEntityInfo[0].EntityKey;
                if (string.IsNullOrWhiteSpace(entityKey))
                {
                    entityKey = "FBillHead";
                }
                // The entity's entry key field is used when it has one; otherwise the form's
                // primary key field is used.
                string pkFieldName = businessInfo.GetEntity(entityKey).EntryPkFieldName;
                if (string.IsNullOrWhiteSpace(pkFieldName))
                {
                    pkFieldName = businessInfo.GetForm().PkFieldName;
                }
               regularFilter.SelectEntitys = new List<string>() { entityKey };
            // For example, entity FBillHead with key FID and ids "101,102" gives " FBillHead_FID
            // IN (101,102) ".
            regularFilter.Filter = string.Format(" {0}_{1} IN ({2}) ", entityKey, pkFieldName, ids);
            ListTrackBillShowParameter listArgs = new ListTrackBillShowParameter()
            {
                FormId = formId,
                IsShowFilter = false,
                ListFilterParameter = regularFilter
            };
            listArgs.MutilListUseOrgId = string.Join(",", OrganizationServiceHelper.GetOrgIdsByFuncId(Context, null)); 
            listArgs.ParentPageId = View.PageId;
            // A fresh GUID per opening gives each list its own page and cache id, so reopening
            // after a close does not reuse the closed page.
            listArgs.PageId = formId + Guid.NewGuid();
            listArgs.OpenStyle.CacheId = listArgs.PageId;
            listArgs.OpenStyle.TagetKey = "FBillTab";
            listArgs.OpenStyle.ShowType = ShowType.InContainer;
            // The new tab's index is the number of tabs already recorded: with two open it gets
            // index 2.
            _formBillList[formId] = _formBillList.Count();
            _tabShowFormId = formId;
            // The close callback captures formId so CloseFun knows which entry to drop.
            View.ShowForm(listArgs,new Action<FormResult>(data => CloseFun(formId)));
        }

        /// <summary>
        /// 关联查询方法
        /// </summary>
        private void RelationQuery()
        {
            // Without a source form id nothing is queried and no message is shown.
            if (string.IsNullOrWhiteSpace(_billFormId))
            {
                return ;
            }
            if (_ids == null || _ids.Length == 0)
            {
                View.ShowErrMessage("请选择要查询数据。");
                return ;
            }
            var mainMenu = View.GetMainMenu();
            // Without targets no buttons are added and _dicFormData stays empty.
            List<TargetEntityInfo> targetEntityInfos = BusinessFlowDataServiceHelper.GetTargetEntityInfo(Context, _billFormId, _entityKey, _ids, _targetFormId);
            if(targetEntityInfos == null)
            {
                return ;
            }
            var groupTarget = targetEntityInfos.GroupBy(t => t.FormId);
            var targetFormIds = groupTarget.Select(t => t.Key).ToArray();
            // All form names are looked up in one load rather than one per group.
            var dicFormName = GetFormNameDic(targetFormIds);
            foreach (var targetInfo in groupTarget )
                {
                int count = targetInfo.Count();
                var formId = targetInfo.Key;
                DynamicObject dynamicObject;
                // A form type with no name record gets no button and no entry in _dicFormData, so
                // it cannot be opened.
                if (dicFormName.TryGetValue(formId, out dynamicObject))
                {
                    string formName = dynamicObject["Name"].ToString();
                    // For example, a form named X with 3 targets gets the caption "X（3）".
                    string caption = string.Format("{0}（{1}）", formName, count);
                    var menuSumBar = new BarButtonItem()
                    {
                        Key = formId,
                        Name = formId,
                        Caption = new LocaleValue(caption),
                        Description = new LocaleValue(caption),
                        IsShowTitle = true,
                        Visible = 1,
                        Id = Guid.NewGuid().ToString()
                    };
                    // The button is added to the main menu relative to the tbRefresh item, and its
                    // Key is the form id that BarItemClick later receives.
                    mainMenu.AddMenuBarItem(menuSumBar, "tbRefresh");
                    _dicFormData[formId] = targetInfo.ToList();
                }
                
                }
        }

        /// <summary>
        /// 获取目标单据名称
        /// </summary>
        /// <param name="formIds"></param>
        /// <returns></returns>
        private Dictionary<string,DynamicObject > GetFormNameDic(string[] formIds)
        {
            // Each id is quoted with single quotes doubled, and a null id becomes an empty string,
            // so the IN list stays a valid SQL literal list.
            var filter = OQLFilter.CreateHeadEntityFilter($" FID IN ('{string.Join("','",formIds.Select(t => (t ?? string.Empty).Replace("'", "''")))}')");
            List<SelectorItemInfo> selectorItemInfos = new List<SelectorItemInfo>();
            selectorItemInfos.Add( new SelectorItemInfo("FId"));
            selectorItemInfos.Add(new SelectorItemInfo("FName"));
            var dynObjs = BusinessDataServiceHelper.Load(Context, "BOS_ObjectTypeSelect",selectorItemInfos,filter);
            // The result is keyed by the record's Id, and ToDictionary throws if two records share
            // one.
            return dynObjs.ToDictionary(t => t["Id"].ToString(), t => t);
        }


        /// <summary>
        /// 弹窗关闭回调函数
        /// </summary>
        /// <param name="formId"></param>
        private void CloseFun(string formId)
        {
            // Removing the entry lets the next click on that button open the list again. The tabs
            // after the closed one move one place forward.
            if (_formBillList.ContainsKey(formId))
            {
                // For example, with tabs A at 0, B at 1 and C at 2, closing B removes B and moves
                // C to 1, so the next new tab gets index 2.
                int index = _formBillList[formId];
                _formBillList.Remove(formId);
                foreach (string key in _formBillList.Keys.Where(k => _formBillList[k] > index).ToList())
                {
                    _formBillList[key]--;
                }
            }
        }
        
    }
}
