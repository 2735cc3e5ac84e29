/*
 * Form plug-in that shows two texts side by side, one line per grid row, with changed lines
 * coloured. OnInitialize reads the two texts plus a modify time and modifier name for each side
 * from the form's open parameters. AfterCreateNewData runs BuildText, which diffs the texts line
 * by line, appends rows to the FEntity entry and records per-row colours in _dicTextColor.
 * AfterBindData then writes the times and names into the two column headers and applies the
 * recorded colours. The colour map is only filled by BuildText, so colouring depends on data
 * creation running before binding.
 */
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.TextDiff;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.WritebackRule
{
    [Description("文本差异对比插件")]
    [HotUpdate]
    public class TextDiffPlugin : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// Set once in OnInitialize. The Src* values feed the FSrcText column and its header, and
        /// the Dest* values feed FDestText.
        /// </summary>
        private string _DestModifyTime = string.Empty;

        private string _DestModifierName = string.Empty;

        private string _DestText = string.Empty;

        private string _SrcModifyTime = string.Empty;

        private string _SrcModifierName = string.Empty;

        private string _SrcText = string.Empty;

        /// <summary>
        /// Key is the 1-based row number given by BuildText; value is {source-column colour,
        /// destination-column colour}. Only changed rows get an entry. It is never cleared and keys
        /// restart at 1, so BuildText must run once per instance or Add throws on a repeated key.
        /// </summary>
        private IDictionary<int, string[]> _dicTextColor = new Dictionary<int, string[]>();

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            this._DestModifyTime = ObjectUtils.Object2String(base.View.OpenParameter.GetCustomParameter("DestModifyTime"));
            this._DestModifierName = ObjectUtils.Object2String(base.View.OpenParameter.GetCustomParameter("DestModifierName"));
            this._DestText = ObjectUtils.Object2String(base.View.OpenParameter.GetCustomParameter("DestText"));
            this._SrcModifyTime = ObjectUtils.Object2String(base.View.OpenParameter.GetCustomParameter("SrcModifyTime"));
            this._SrcModifierName = ObjectUtils.Object2String(base.View.OpenParameter.GetCustomParameter("SrcModifierName"));
            this._SrcText = ObjectUtils.Object2String(base.View.OpenParameter.GetCustomParameter("SrcText"));
        }

        /// <summary>
        /// Diffs the source and destination texts, whose items are TextLine objects, and walks the
        /// ordered result spans. Each span covers diff.Length lines starting at SourceIndex in the
        /// source and/or DestIndex in the destination, and each line becomes one new FEntity row.
        /// </summary>
        private void BuildText()
        {
            DiffListText srcList = new DiffListText(this._SrcText);
            DiffListText destList = new DiffListText(this._DestText);
            DiffEngine diffEngine = new DiffEngine();
            diffEngine.ProcessDiff(srcList, destList);
            List<DiffResultSpan> diffReport = diffEngine.DiffReport();
            DynamicObjectType objType = base.Model.BusinessInfo.GetEntryEntity("FEntity").DynamicObjectType;
            DynamicObjectCollection rows = base.Model.DataObject["FEntity"] as DynamicObjectCollection;
            // A single counter runs across all spans, so rows are numbered 1, 2, 3… in display
            // order. A span of length 3 that follows 2 earlier rows yields rows 3, 4 and 5.
            int rowNumber = 1;
            foreach (DiffResultSpan diff in diffReport)
            {
                switch (diff.Status)
                {
                    // Lines present only in the source: the destination cell stays empty, and the
                    // source is coloured red (#FF0000) against grey (#666666).
                    case DiffResultSpanStatus.DeleteSource:
                        {
                            for (int i = 0; i < diff.Length; i++)
                            {
                                DynamicObject newRow = new DynamicObject(objType);
                                rows.Add(newRow);
                                newRow["FRowNumber"] = rowNumber;
                                newRow["FSrcText"] = ((TextLine)srcList.GetByIndex(diff.SourceIndex + i)).Line;
                                newRow["FDestText"] = "";
                                this._dicTextColor.Add(rowNumber, new string[2] { "#FF0000", "#666666" });
                                rowNumber++;
                            }
                            break;
                        }
                    // Unchanged lines fill both cells and add no colour entry, so these rows keep
                    // the grid's default colour.
                    case DiffResultSpanStatus.NoChange:
                        {
                            for (int i = 0; i < diff.Length; i++)
                            {
                                DynamicObject newRow = new DynamicObject(objType);
                                rows.Add(newRow);
                                newRow["FRowNumber"] = rowNumber;
                                newRow["FSrcText"] = ((TextLine)srcList.GetByIndex(diff.SourceIndex + i)).Line;
                                newRow["FDestText"] = ((TextLine)destList.GetByIndex(diff.DestIndex + i)).Line;
                                rowNumber++;
                            }
                            break;
                        }
                    // Lines present only in the destination: the source cell stays empty and the
                    // destination is coloured green (#458B00).
                    case DiffResultSpanStatus.AddDestination:
                        {
                            for (int i = 0; i < diff.Length; i++)
                            {
                                DynamicObject newRow = new DynamicObject(objType);
                                rows.Add(newRow);
                                newRow["FRowNumber"] = rowNumber;
                                newRow["FSrcText"] = "";
                                newRow["FDestText"] = ((TextLine)destList.GetByIndex(diff.DestIndex + i)).Line;
                                this._dicTextColor.Add(rowNumber, new string[2] { "#666666", "#458B00" });
                                rowNumber++;
                            }
                            break;
                        }
                    // Replaced lines read the same offset i from both sides, so the source and
                    // destination lines are paired one to one and both are coloured.
                    case DiffResultSpanStatus.Replace:
                        {
                            for (int i = 0; i < diff.Length; i++)
                            {
                                DynamicObject newRow = new DynamicObject(objType);
                                rows.Add(newRow);
                                newRow["FRowNumber"] = rowNumber;
                                newRow["FSrcText"] = ((TextLine)srcList.GetByIndex(diff.SourceIndex + i)).Line;
                                newRow["FDestText"] = ((TextLine)destList.GetByIndex(diff.DestIndex + i)).Line;
                                this._dicTextColor.Add(rowNumber, new string[2] { "#FF0000", "#458B00" });
                                rowNumber++;
                            }
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Rows are built here, while the data is created, so that they exist and _dicTextColor is
        /// filled before AfterBindData colours the grid.
        /// </summary>
        public override void AfterCreateNewData(EventArgs e)
        {
            base.AfterCreateNewData(e);
            this.BuildText();
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            EntryGrid entry = base.View.GetControl<EntryGrid>("FEntity");
            // Placeholder {0} takes the modify time and {1} the modifier name of the matching
            // side.
            entry.UpdateHeader("FSrcText", string.Format(ResManager.LoadKDString("前版元数据（修改时间：{0} 修改人：{1}）", "00215265000005165", SubSystemType.FORM, new object[0]), this._SrcModifyTime, this._SrcModifierName));
            entry.UpdateHeader("FDestText", string.Format(ResManager.LoadKDString("后版元数据（修改时间：{0} 修改人：{1}）", "00215265000005166", SubSystemType.FORM, new object[0]), this._DestModifyTime, this._DestModifierName));
            foreach (KeyValuePair<int, string[]> rowColors in this._dicTextColor)
            {
                // Key - 1 turns the 1-based row number into the grid's 0-based row index; row
                // number 3 colours grid row 2.
                entry.SetForecolor("FSrcText", rowColors.Value[0], rowColors.Key - 1);
                entry.SetForecolor("FDestText", rowColors.Value[1], rowColors.Key - 1);
            }
        }
    }
}
