/*
 * Shows the upstream or downstream documents of the records picked by a list filter scheme of the
 * parent view, as a tree with one leaf per document type and its record count. Initialize reads
 * the filter model, the operation code and the track service from the parent view's session.
 * AfterBindData then must initialize that service before the first LoadTreeNode call, because the
 * tree is built from it. LoadTreeNode rebuilds _dicTbDefineXIds, which maps each target table to
 * its linked record ids, and then builds the tree from it. Double-clicking a leaf opens a filtered
 * list in the FTab container; changing the scheme reloads everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

using Kingdee.BOS.KDThread;
using Kingdee.BOS.Core;
using Kingdee.BOS.Util;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.BusinessEntity.BusinessFlow;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.ListFilter;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Tracker
{
    /// <summary>
    /// Dynamic form plug-in behind the filter-scheme tracking window. Its state lives in the fields
    /// below and is rebuilt on each scheme change.
    /// </summary>
    [HotUpdate]
    [Description("按过滤方案上下查结果展示插件")]
    public class FilterLookUpTracker : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// Key of the scheme combo field. DataChanged compares against it, and Initialize uses it
        /// to find the editor.
        /// </summary>
        private string _filterKey = "FLstScheme";

        /// <summary>
        /// 当前过滤方案Id
        /// </summary>
        private string _currSchemeId;

        /// <summary>
        /// Combo editor filled with the parent's schemes in Initialize. AfterBindData selects the
        /// current scheme in it.
        /// </summary>
        private ComboFieldEditor _filterEditor;

        /// <summary>
        /// 列表关联查询上下游服务
        /// </summary>
        private IListFilterTrackWebService _trackService;

        /// <summary>
        /// False means upstream tracking. It becomes true only when the parent's session operation
        /// code is FilterTrackDown.
        /// </summary>
        private bool _isTrackDown;

        /// <summary>
        /// 单据上下游包含数据
        /// </summary>
        private Dictionary<TableDefine, List<long>> _dicTbDefineXIds;

        /// <summary>
        /// Convert targets for the tracking direction. They are loaded once and reused on every
        /// tree rebuild, since the direction does not change after Initialize.
        /// </summary>
        private List<ConvertBillElement> _targetbills;

        /// <summary>
        /// 保存已打开列表的PageId
        /// </summary>
        private Dictionary<string, Tuple<string, int>> _openPageInfo = new Dictionary<string, Tuple<string, int>>();

        public override void OnInitialize(InitializeEventArgs e)
        {
            // The base initialization runs first so that View and its ParentFormView are available
            // to Initialize.
            base.OnInitialize(e);
            this.Initialize();
        }

        public override void AfterBindData(EventArgs e)
        {
            // The title and the scheme selection depend only on what Initialize read from the
            // parent session.
            this.SetFormTitle();
            this._filterEditor.SetValue(this._currSchemeId);

            // The track service has to be initialized and its data loaded before LoadTreeNode,
            // because FilterSchemeBusiness reads counts and rows from it.
            this.InitTrackService();
            this.LoadTreeNode();
        }

        public override void DataChanged(DataChangedEventArgs e)
        {
            // Only a change of the scheme combo triggers a reload. Other fields are ignored.
            if (StringUtils.EqualsIgnoreCase(e.Field.Key, _filterKey))
            {
                var processForm = this.View.ShowProcessForm((res) => { }, false,
                   ResManager.LoadKDString("正在加载数据", "00215178000005331", SubSystemType.BOS));

                // The first delegate switches the scheme and rebuilds the tree. The second
                // delegate runs after it finishes and closes the progress form if it is still
                // open.
                MainWorker.QuequeTask(this.View.Context, delegate
                {
                    var filterSchemeId = e.NewValue as string;

                    // 方案切换
                    this._trackService.FilterSchemeChanged("FQkFilterPanel", filterSchemeId);
                    this.LoadTreeNode();
                },
                delegate (AsynResult asynResult)
                {
                    // Waits 150 ms before looking up the progress form by its page id.
                    System.Threading.Thread.Sleep(150);

                    var processFormView = this.View.GetView(processForm.PageId);

                    if (processFormView != null)
                    {
                        processFormView.Close();
                    }
                });
            }
        }

        public override void TreeNodeDoubleClick(TreeNodeArgs e)
        {
            // AllNode is the root built in BuildTreeNodes, so it does not open a list.
            if (e.NodeId == "AllNode" || e.NodeId == "0")
            {
                return;
            }
            string formId = e.NodeId;
            // Each form opens at most one list tab per scheme. A second double-click selects the
            // stored tab index instead of opening a new tab.
            if (this._openPageInfo.ContainsKey(formId))
            {
                var tabContainer = this.View.GetControl<TabControl>("FTab");
                // 切换签
                tabContainer.SelectedIndex = this._openPageInfo[formId].Item2;
                return;
            }
            // The leaf id is the form id of a table key in _dicTbDefineXIds. The match is
            // case-insensitive, as in BuildTreeNodes.
            var tableDefine = this._dicTbDefineXIds.First(x => StringUtils.EqualsIgnoreCase(x.Key.FormId, formId)).Key;
            string selectEntity = tableDefine.EntityKey;
            BusinessInfo businessInfo = this.LoadBusinessInfo(formId);
            var entity = businessInfo.GetEntity(selectEntity);
            var ids = _dicTbDefineXIds.First(x => StringUtils.EqualsIgnoreCase(x.Key.FormId, formId)).Value;
            // Builds a filter on the entity's ids. The result is a filter string plus an optional
            // SQL parameter, which is added only when it is not null.
            var entityFilter = QueryUtil.GetFilterByEntity(entity, ids, false);
            var showParameter = this.BuildListShowParameter(formId, selectEntity, entityFilter.Item1, entityFilter.Item2);
            this.View.ShowForm(showParameter);
        }

        /// <summary>
        /// 加载树节点
        /// </summary>
        private void LoadTreeNode()
        {
            // Recomputes the ids and closes the old list tabs before the tree is drawn. When it
            // returns early, the dictionary is empty and only the root node appears.
            this.FilterSchemeBusiness();
            TreeView treeView = this.View.GetControl<TreeView>("FTreeView");
            //先清空原有树节点
            treeView.ClearAllNode();
            TreeNode root = BuildTreeNodes();
            treeView.SetRootNode(root);
            treeView.SetExpanded(true);
        }

        #region 处理打开列表信息
        private ListTrackBillShowParameter BuildListShowParameter(string formId, string selectEntity, string filter, SqlParam sqlParam)
        {
            ListRegularFilterParameter listFilterPar = new ListRegularFilterParameter();
            listFilterPar.Filter = filter;
            listFilterPar.SelectEntitys = new List<string>
					{
						selectEntity
					};
            ListTrackBillShowParameter listShowParameter = new ListTrackBillShowParameter
            {
                FormId = formId,
                IsShowFilter = false,
                ListFilterParameter = listFilterPar
            };
            // Passes every organization id returned for the context as a comma-separated string,
            // for example "1,100005".
            listShowParameter.MutilListUseOrgId = string.Join<long>(",", OrganizationServiceHelper.GetOrgIdsByFuncId(this.Context, null));
            listShowParameter.ParentPageId = this.View.PageId;
            listShowParameter.PageId = Guid.NewGuid().ToString();
            // The list opens as a tab inside the FTab container of this form rather than in a
            // separate window.
            listShowParameter.OpenStyle.TagetKey = "FTab";
            listShowParameter.OpenStyle.ShowType = Kingdee.BOS.Core.DynamicForm.ShowType.InContainer;
            listShowParameter.CustomParams.Add("OpenSource", "Track");
            if (sqlParam != null)
            {
                listShowParameter.SqlParams.Add(sqlParam);
            }
            // Registers the page as a side effect, before ShowForm runs. The stored index is the
            // number of lists already opened, so the first gets 0 and the second 1.
            // TreeNodeDoubleClick later uses it as the tab index.
            this._openPageInfo[formId] = Tuple.Create<string, int>(listShowParameter.PageId, this._openPageInfo.Count);
            return listShowParameter;
        }
        #endregion

        #region 构建树节点
        /// <summary>
        /// 构建树节点
        /// </summary>
        /// <returns></returns>
        private TreeNode BuildTreeNodes()
        {
            // The tracking direction selects which convert relations are loaded.
            FormOperationEnum operationCode = this._isTrackDown ? FormOperationEnum.TRACKDOWN : FormOperationEnum.TRACKUP;
            if (this._targetbills == null)
            {
                // Uses the parent view's form id as the source form of the conversion relations.
                this._targetbills = ConvertServiceHelper.GetConvertBills(this.Context, operationCode, this.View.ParentFormView.BillBusinessInfo.GetForm().Id, false);
            }
            var treeNode = new TreeNode()
            {
                id = "AllNode",
                text = ResManager.LoadKDString("全部", "002546030019252", SubSystemType.BOS)
            };
            // The leaves follow the order of the convert targets. A target appears only if the
            // tracking returned a table for its form id.
            foreach (ConvertBillElement billElem in this._targetbills)
            {
                string formId = billElem.FormID;
                KeyValuePair<TableDefine, List<long>> keyValuePair = this._dicTbDefineXIds.FirstOrDefault(x => StringUtils.EqualsIgnoreCase(x.Key.FormId, formId));
                if (!(keyValuePair.Key == null))
                {
                    string formName = billElem.Name.ToString();
                    var childNode = new TreeNode()
                    {
                        xtype = "leaf",
                        id = formId,
                        text = string.Format("{0}({1})", formName, keyValuePair.Value.Count)
                    };
                    treeNode.children.Add(childNode);
                }
            }
            return treeNode;
        }
        #endregion

        #region  过滤方案
        private void FilterSchemeBusiness()
        {
            // A new dictionary per load, so results of the previous scheme never mix with the new
            // ones.
            this._dicTbDefineXIds = new Dictionary<TableDefine, List<long>>();
            // Lists opened for the previous scheme are closed so their tabs do not show results of
            // a scheme no longer selected; the action is sent so the client closes them too. A
            // list whose tab the user already closed has no view left.
            foreach (var item in this._openPageInfo)
            {
                var ftView = this.View.GetView(item.Value.Item1);
                if (ftView == null)
                {
                    continue;
                }
                ftView.Close();
                this.View.SendAynDynamicFormAction(ftView);
            }
            // Indexes restart at 0 for the next scheme, because the tabs were closed above.
            this._openPageInfo.Clear();

            int countBill = this._trackService.GetBillCount();
            if (countBill == 0)
            {
                this.View.ShowMessage(ResManager.LoadKDString("此过滤方案下没有任何数据。", "00215178000005326", SubSystemType.BOS));
                return;
            }

            // Reads the filtered list rows in one request with the bounds 0 and 1000000 and takes
            // the rows collection, from which the ids are collected.
            var retObj = this._trackService.GetEntryData("FList", 0, 1000000, null);
            var dynObjcol = retObj["rows"] as DynamicObjectCollection;
            // Maps each traced table of the parent form to the ids found in the filtered rows.
            Dictionary<TableDefine, List<long>> mapIds = this.GetLinkIds(dynObjcol);

            //获取单据上下游
            var tracks = BusinessFlowDataServiceHelper.GetTrackNodes(this.Context, mapIds, this._isTrackDown);

            if (tracks.Count == 0)
            {
                string trackMsg = string.Format(ResManager.LoadKDString("此过滤方案下没有任何{0}数据。", "00215178000005327", SubSystemType.BOS), this._isTrackDown ? ResManager.LoadKDString("下游", "00215178000005328", SubSystemType.BOS) : ResManager.LoadKDString("上游", "00215178000005329", SubSystemType.BOS));
                this.View.ShowMessage(trackMsg);
                return;
            }
            TableDefine tableDefine;
            // Table definitions are loaded per key of the tracking result. Keys whose definition
            // loads as null are dropped, so they get no tree leaf.
            foreach (var item in tracks)
            {
                tableDefine = BusinessFlowServiceHelper.LoadTableDefine(this.Context, item.Key);
                if (tableDefine != null)
                {
                    this._dicTbDefineXIds[tableDefine] = item.Value;
                }
            }
        }

        /// <summary>
        /// 获取所有Id
        /// </summary>
        /// <param name="dynObjs"></param>
        /// <returns></returns>
        private Dictionary<TableDefine, List<long>> GetLinkIds(DynamicObjectCollection dynObjs)
        {
            Dictionary<TableDefine, List<long>> dicRet = new Dictionary<TableDefine, List<long>>();
            //追溯的实体信息
            List<FEntityInfo> enInfos = this.GetTrackEntityInfo(this._trackService.Model as IListModel);

            // Head or selected entry entities take their ids straight from the list rows. The head
            // may have no table definition, so it is skipped here when none exists.
            foreach (var item in enInfos.Where(x => x.IsFilterEntity == true && x.TbDefine != null))
            {
                dicRet[item.TbDefine] = this.GetEntityId(item, dynObjs);
            }

            // Entities not in the filter have no column in the list rows, so their ids need a
            // second query by bill id.
            if (enInfos.Any(x => x.IsFilterEntity == false))
            {
                var nonFilterEntities = enInfos.Where(x => x.IsFilterEntity == false).ToList();

                List<long> headIds;
                // Bill ids come from the head table's ids when the dictionary already holds them.
                // Otherwise they are read from the head column of the list rows.
                if (dicRet.Any(x => StringUtils.EqualsIgnoreCase(x.Key.EntityKey, "FBillHead")))
                {
                    headIds = dicRet.First(x => StringUtils.EqualsIgnoreCase(x.Key.EntityKey, "FBillHead")).Value;
                }
                else
                {
                    headIds = this.GetEntityId(enInfos.First(x => x.IsHead), dynObjs);
                }

                // Queries the parent form for these entities' id columns, restricted to the bill
                // ids.
                var entityRows = this.GetDynamicObjects(nonFilterEntities, headIds);

                foreach (var item in nonFilterEntities)
                {
                    dicRet[item.TbDefine] = this.GetEntityId(item, entityRows);
                }
            }

            return dicRet;
        }

        /// <summary>
        /// Reads the column of each row as a long and removes duplicates. The first-seen order is
        /// kept.
        /// </summary>
        private List<long> GetEntityId(FEntityInfo enInfo, DynamicObjectCollection dynObjs)
        {
            List<long> lstRes = new List<long>();
            foreach (var item in dynObjs)
            {
                lstRes.Add(ObjectUtils.Object2Int64(item[enInfo.ColumnAlias]));
            }
            // Several entry rows of one bill repeat its head id. For example, rows with 5, 5 and 7
            // give [5, 7].
            return lstRes.Distinct().ToList<long>();
        }

        /// <summary>
        /// 获取实体信息
        /// </summary>
        /// <param name="filterModel"></param>
        /// <returns></returns>
        private List<FEntityInfo> GetTrackEntityInfo(IListModel filterModel)
        {
            List<FEntityInfo> resultEnInfos = new List<FEntityInfo>();
            BusinessInfo businessInfo = this.View.ParentFormView.BillBusinessInfo;
            Form formInfo = businessInfo.GetForm();
            List<string> selectedEntityKeys = new List<string>();
            // Keeps the entities chosen in the filter, except sub-head and sub-entry entities.
            foreach (FilterEntity filterItem in filterModel.FilterParameter.SelectedEntities)
            {
                var entity = businessInfo.GetEntity(filterItem.Key);
                // 排除掉子单据体键
                if (entity is SubHeadEntity || entity is SubEntryEntity)
                {
                    continue;
                }
                selectedEntityKeys.Add(filterItem.Key);
            }

            // In full tracking, every entry entity not yet chosen is added, except heads,
            // sub-heads and sub-entries whose parent is itself a sub-entry.
            if (this.IsAllTrack())
            {
                foreach (Entity entityInfo in businessInfo.Entrys)
                {       
                    if (!(entityInfo is HeadEntity) && !(entityInfo is SubHeadEntity))
                    {
                        if (!selectedEntityKeys.Any(x => StringUtils.EqualsIgnoreCase(x, entityInfo.Key)))
                        {
                            if (!(entityInfo is SubEntryEntity) || !((entityInfo as SubEntryEntity).ParentEntity is SubEntryEntity))
                            {
                                selectedEntityKeys.Add(entityInfo.Key);
                            }
                        }
                    }
                }
            }
            else if (formInfo.LinkSet.LinkEntitys.Count > 0) //追溯始发基本单据体
            {
                // Without full tracking, only the parent entity of the first link entity is added,
                // when it is missing.
                var parentEntityKey = formInfo.LinkSet.LinkEntitys[0].ParentEntityKey;
                if (!selectedEntityKeys.Any(x => StringUtils.EqualsIgnoreCase(x, parentEntityKey)))
                {
                    selectedEntityKeys.Add(parentEntityKey);
                }
            }

            foreach (string entryKey in selectedEntityKeys)
            {
                var entity = businessInfo.GetEntity(entryKey);
                var tbDefine = BusinessFlowServiceHelper.LoadTableDefine(this.View.Context, formInfo.Id, entryKey, false);
                // Entities without a table definition are skipped unless they are the head, which
                // still supplies bill ids.
                if (tbDefine != null || entity is HeadEntity)
                {
                    bool isHead = entity is HeadEntity;
                    // The head column is the form's primary key. Other entities use the entity key
                    // and the entry key joined by an underscore, for example "FEntity_FEntryID".
                    string columnAlias = isHead ? formInfo.PkFieldName : $"{entity.Key}_{entity.EntryPkFieldName}";
                    bool isFilterEntity = isHead;
                    if (entity is EntryEntity && !(entity is SubEntryEntity))
                    {
                        // An entry entity counts as a filter entity only if the filter selected
                        // it. Sub-entries stay non-filter, so their ids come from the second
                        // query.
                        isFilterEntity = filterModel.FilterParameter.SelectedEntities.Any(x => StringUtils.EqualsIgnoreCase(x.Key, entity.Key));
                        if (isFilterEntity)
                        {
                            // The list may expose this column under another key. FieldKeyMap
                            // values hold the alias, so the matching map key becomes the column to
                            // read.
                            var kv = filterModel.FieldKeyMap.FirstOrDefault(x => StringUtils.EqualsIgnoreCase(x.Value, columnAlias));
                            if (kv.Key != null)
                            {
                                columnAlias = kv.Key;
                            }
                        }
                    }

                    FEntityInfo enInfo = new FEntityInfo()
                    {
                        TbDefine = tbDefine,
                        ColumnAlias = columnAlias,
                        IsHead = isHead,
                        IsFilterEntity = isFilterEntity
                    };
                    resultEnInfos.Add(enInfo);
                }
            }
            return resultEnInfos;
        }

        private DynamicObjectCollection GetDynamicObjects(List<FEntityInfo> lstEntity, List<long> lstBillId)
        {
            List<string> lstColumns = new List<string>();
            var formInfo = View.ParentFormView.BillBusinessInfo.GetForm();
            // The primary key column comes first. The query is then filtered on that column by the
            // bill ids.
            lstColumns.Add(formInfo.PkFieldName);
            foreach (var item in lstEntity)
            {
                lstColumns.Add(item.ColumnAlias);
            }
            QueryBuilderParemeter para = QueryUtil.BuilderQueryParam(formInfo.PkFieldName, lstBillId, lstColumns);
            // The query runs against the parent form, not against the list.
            para.FormId = formInfo.Id;
            return QueryServiceHelper.GetDynamicObjectCollection(this.Context, para);
        }
        #endregion

        /// <summary>
        /// 设置窗体标题
        /// </summary>
        private void SetFormTitle()
        {
            // The title is merged in order from the form name, the scheme text and the direction
            // text.
            LocaleValue title = new LocaleValue();

            //单据名称
            LocaleValue formLeValue = this.View.ParentFormView.BillBusinessInfo.GetForm().Name;
            title.Merger(formLeValue, "");
            // 按过滤方案
            LocaleValue txtLeValue = new LocaleValue(ResManager.LoadKDString("按过滤方案", "00215178000005330", SubSystemType.BOS), this.Context.UserLocale.LCID);
            title.Merger(txtLeValue, "");

            if (this._isTrackDown)
            {
                //下查
                LocaleValue directionLeValue = new LocaleValue(ResManager.LoadKDString("下查", "002546030019387", SubSystemType.BOS), this.Context.UserLocale.LCID);
                title.Merger(directionLeValue, "");
            }
            else
            {
                //上查
                LocaleValue directionLeValue = new LocaleValue(ResManager.LoadKDString("上查", "002546030019390", SubSystemType.BOS), this.Context.UserLocale.LCID);
                title.Merger(directionLeValue, "");
            }
            //标题栏设置
            this.View.SetFormTitle(title);
        }

        private void Initialize()
        {
            // 追溯数据来源过滤方案
            var filterModelService = this.View.ParentFormView.Session["FTrack_FilterModel"] as IListFilterModelService;
            //获取当前页面所有过滤方案（个人方案，方案或预设过滤列表）
            var currentSchemeList = filterModelService.GetSchemeList();
            // Refines the scheme list for the parent view around the scheme entity of the filter
            // model.
            currentSchemeList = FilterSchemeUtil.GetSchemeList(this.View.ParentFormView,
                                                                              currentSchemeList,
                                                                              filterModelService.SchemeEntity,
                                                                              false);
            // The scheme active in the parent becomes the initial selection. It is passed on again
            // in BuilderOpenParameter.
            this._currSchemeId = filterModelService.SchemeEntity.SchemeID;

            var comboItems = new List<EnumItem>();
            foreach (var filterScheme in currentSchemeList)
            {
                var enumItem = new EnumItem
                {
                    EnumId = filterScheme.Id,
                    Value = filterScheme.Id,
                    Caption = new LocaleValue(filterScheme.SchemeDisplayName)
                };
                comboItems.Add(enumItem);
            }
            this._filterEditor = this.View.GetControl<ComboFieldEditor>(_filterKey);
            this._filterEditor.SetComboItems(comboItems);

            // Any other operation code, or none, leaves the direction upstream.
            string opCode = this.View.ParentFormView.Session["FTrack_OperationNumber"] as string;
            if (StringUtils.EqualsIgnoreCase(opCode, "FilterTrackDown"))
            {
                this._isTrackDown = true;
            }

        }

        /// <summary>
        /// 初始化上下查单据
        /// </summary>
        private void InitTrackService()
        {
            IDynamicFormView pView = this.View.ParentFormView;
            // The service instance is taken from the parent's session under FTrack_FilterService.
            // It is not created here.
            this._trackService = pView.Session["FTrack_FilterService"] as IListFilterTrackWebService;
            ListOpenParameter listpara = this.BuilderOpenParameter(pView);

            var resourceProvider = this.RegisterServiceProvider();

            // Initialize has to come before LoadData. The provider supplies the view, model and
            // plug-in proxies the service runs with.
            this._trackService.Initialize(listpara, resourceProvider);
            this._trackService.LoadData();
        }

        /// <summary>
        /// 构建供追溯工作区列表元数据
        /// </summary>
        /// <param name="pView"></param>
        /// <returns></returns>
        private ListOpenParameter BuilderOpenParameter(IDynamicFormView pView)
        {
            Form form = pView.BillBusinessInfo.GetForm();
            var listpara = new ListOpenParameter(form.Id, string.Empty);

            listpara.Context = this.Context;
            // Loads the bill's own metadata and the generic list metadata for the list that the
            // service builds.
            listpara.FormMetaData = FormMetaDataCache.GetCachedFormMetaData(this.View.Context, form.Id);
            listpara.ListFormMetaData = FormMetaDataCache.GetCachedFormMetaData(this.View.Context, "BOS_List");
            listpara.ListType = 5;

            // Attaches the bill's list plug-ins, the current scheme id, an empty regular filter
            // and the parent's session manager.
            listpara.SetCustomParameter(FormConst.PlugIns, form.CreateListPlugIns());
            listpara.SetCustomParameter("filterschemeid", this._currSchemeId);
            listpara.SetCustomParameter("listfilterparameter", new ListRegularFilterParameter());

            object sessionMgr = pView.Session["FTrack_SessionMgr"];
            listpara.SetCustomParameter("SessionManager", sessionMgr);

            return listpara;
        }

        /// <summary>
        /// 注册服务
        /// </summary>
        /// <returns></returns>
        private IResourceServiceProvider RegisterServiceProvider()
        {
            var resourceProvider = new FormServiceProvider();
            // The track service itself is registered as the view of the list it hosts.
            resourceProvider.Add(typeof(IDynamicFormView), this._trackService);
            // The model types are resolved by type name and created here with their default
            // constructors.
            var modelType = TypesContainer.GetOrRegister("Kingdee.BOS.Model.List.ListFilterTrackModelService,Kingdee.BOS.Model");
            resourceProvider.Add(typeof(IDynamicFormModelService), Activator.CreateInstance(modelType));
            resourceProvider.Add(typeof(DynamicFormViewPlugInProxy), new ListViewPlugInProxy());
            resourceProvider.Add(typeof(DynamicFormModelPlugInProxy), new ListModelPlugInProxy());

            modelType = TypesContainer.GetOrRegister("Kingdee.BOS.Model.ListFilter.ListFilterModel,Kingdee.BOS.Model");
            resourceProvider.Add(typeof(IListFilterModelService), Activator.CreateInstance(modelType));

            return resourceProvider;
        }

        /// <summary>
        /// 加载单据的元模型
        /// </summary>
        /// <param name="formId"></param>
        /// <returns></returns>
        private BusinessInfo LoadBusinessInfo(string formId)
        {
            // Metadata comes from the cache for the given form id. Only its BusinessInfo is used.
            FormMetadata formMetaData = FormMetaDataCache.GetCachedFormMetaData(this.Context, formId);
            return formMetaData.BusinessInfo;
        }

        /// <summary>
        /// 是否全部追溯
        /// </summary>
        /// <returns></returns>
        private bool IsAllTrack()
        {
            IListModel listModel = this.View.ParentFormView.Model as IListModel;
            // True only when the parent list model has parameter data whose FTrackQueryType
            // property exists and converts to true. Otherwise the result is false.
            return (listModel.ParameterData != null)
                && listModel.ParameterData.DynamicObjectType.Properties.ContainsKey("FTrackQueryType")
                && Convert.ToBoolean(listModel.ParameterData["FTrackQueryType"]);
        }
    }
}
