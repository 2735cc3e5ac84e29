/*
 * Drives a monitoring form for business flow instance data. After data binding, it fills a text
 * field with two figures: the row counts of the current and history instance tables, and the
 * latest archive time. It also draws a bar chart of per-day instance and entry counts. The two
 * buttons redraw that chart, either for newly started instances or for archived ones, reading the
 * day span from FDayInteger on each click. A toolbar item opens the BF_DataQueryTools form. All
 * data comes from DataMonitorHelper as JSON objects, whose keys this form reads by name.
 */
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.DataEntity;
using Kingdee.BOS.JSON;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Text;

namespace Kingdee.BOS.Business.BusinessFlowPlugIn.Instances
{
    /// <summary>
    /// 业务流数据查询工具表单插件
    /// </summary>
    [Description("业务流数据查询工具")]
    [HotUpdate]
    public class DataMonitorEdit : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// 单击菜单项事件
        /// </summary>
        /// <param name="e"></param>
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            // The key match ignores case, and any other toolbar item falls through without effect.
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbInstanceQuery"))
            {
                // 业务流数据查询工具
                DynamicFormShowParameter param = new DynamicFormShowParameter();
                param.FormId = "BF_DataQueryTools";
                // Modal display keeps this form blocked until the query tool is closed.
                param.OpenStyle.ShowType = ShowType.Modal;
                this.View.ShowForm(param);
            }
        }

        /// <summary>
        /// 单击按钮（物理按钮或超链接）事件
        /// </summary>
        /// <param name="e"></param>
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            // 按流程实例数据统计图表(最近七天新增)
            if (StringUtils.EqualsIgnoreCase(e.Key, "FNewInstance"))
            {
                // Both buttons reuse the same chart control, and each click replaces its series
                // with the chosen kind of data.
                this.BindInstanceChart("New");
                return;
            }

            // 按流程实例数据统计图表(最近七天归档)
            if (StringUtils.EqualsIgnoreCase(e.Key, "FBackupInstance"))
            {
                this.BindInstanceChart("Backup");
                return;
            }

        }

        /// <summary>
        /// 绑定数据后
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            // 显示业务流程数据信息
            ShowInstanceInfo();

            // 按流程实例数据统计图表(最近七天)
            BindInstanceChart("New");
        }


        /// <summary>
        /// 显示流程数据信息
        /// </summary>
        private void ShowInstanceInfo()
        {
            JSONObject info = DataMonitorHelper.GetInstanceInfo(this.Context);

            StringBuilder sbResult = new StringBuilder();
            // The helper stores the counts as ints, and converting them to long here keeps the
            // threshold comparison below exact.
            long instCount = Convert.ToInt64(info["FInstanceCount"]);
            long histCount = Convert.ToInt64(info["FInstanceHisCount"]);

            sbResult.AppendFormat("当前流程数量{0}行，历史流程数量{1}行", instCount, histCount).AppendLine();
            // The warning needs a large live table together with a small history table. For
            // example, 12,000,000 live and 1,000,000 history rows adds it, while 12,000,000 and
            // 5,000,000 does not.
            if (instCount > 10000000 && histCount < 3000000)
            {
                sbResult.AppendLine(Kingdee.BOS.Resource.ResManager.LoadKDString("当前业务流程实例数量超大，请联系系统管理，确认流程归档是否启动，或归档执行计划设置是否合理？", "00215178030046800", Kingdee.BOS.Resource.SubSystemType.BOS));
            }
            sbResult.AppendFormat("最后一次备份事件：{0}", info["BackupTime"]).AppendLine();
            // SetValue changes only the model, and UpdateView then pushes the new text for this
            // one field to the client.
            this.Model.SetValue("FInstanceInfo", sbResult.ToString());
            this.View.UpdateView("FInstanceInfo");
        }

        /// <summary>
        /// 按流程实例数据统计图表(最近七天)
        /// </summary>
        private void BindInstanceChart(string showType)
        {
            // The day span is reread on every call, so an edited FDayInteger takes effect on the
            // next button click. A null value converts to 0.
            int day = Convert.ToInt32(this.Model.GetValue("FDayInteger"));
            string legendToolTip = string.Empty;
            JSONArray dayCount = new JSONArray();
            // A showType other than new or backup leaves dayCount empty, which yields a chart with
            // two empty series.
            if (StringUtils.EqualsIgnoreCase(showType, "new"))
            {
                dayCount = DataMonitorHelper.GetInstanceNewInfo(this.Context, day);
                legendToolTip = string.Format("最近{0}天新增流程实例", day);
            }
            else if (StringUtils.EqualsIgnoreCase(showType, "backup"))
            {
                dayCount = DataMonitorHelper.GetInstanceBackupInfo(this.Context, day);
                legendToolTip = string.Format("最近{0}天归档流程实例", day);
            }

            ChartControl chart = this.View.GetControl<ChartControl>("FInstanceChart");
            chart.SetChartType("1");    //柱状图
            chart.SetLegendToolTip(legendToolTip);
            //设置legend的显示位置
            chart.InvokeControlMethod("setLegendPosition", "top");
            //创建数据节点
            Collection<KDChartSeries> chartData = new Collection<KDChartSeries>();
            //流程实例个数
            KDChartSeries instanceCountSeries = new KDChartSeries();
            instanceCountSeries.Name = "instance count";
            instanceCountSeries.DisplayName = "实例数量";
            chartData.Add(instanceCountSeries);

            instanceCountSeries.Points = new Collection<KDChartSeriesPoint>();
            //流程实例分录行数
            KDChartSeries entryCountSeries = new KDChartSeries();
            entryCountSeries.Name = "entry count";
            entryCountSeries.DisplayName = "分录数量";
            chartData.Add(entryCountSeries);

            entryCountSeries.Points = new Collection<KDChartSeriesPoint>();

            // Each JSON record yields one point in each series, both labelled with the same date
            // text. XValue stays fixed per series (1 for instances, 2 for entries), and the date
            // lives only in XText.
            foreach (JSONObject item in dayCount)
            {
                KDChartSeriesPoint instanceCountPoint = new KDChartSeriesPoint();
                instanceCountPoint.XValue = 1;
                instanceCountPoint.YValue = item["FCount"];
                instanceCountPoint.XText = item["FDate"];
                instanceCountSeries.Points.Add(instanceCountPoint);

                KDChartSeriesPoint entryCountPoint = new KDChartSeriesPoint();
                entryCountPoint.XValue = 2;
                entryCountPoint.YValue = item["FEntryCount"];
                entryCountPoint.XText = item["FDate"];
                entryCountSeries.Points.Add(entryCountPoint);
            }

            // The series are handed to the chart only after every point has been filled.
            chart.SetSeriersPoints(chartData);
        }


    }
}
