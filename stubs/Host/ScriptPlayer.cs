// stand-in for the host platform: plays one line of a user's script (the start's commands) on the form runtime
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.Host
{
    public class ScriptPlayer
    {
        /// <summary>Plays a line; false (with an "error:" line) when it fails.</summary>
        public bool Play(string line)
        {
            List<string> words = Split(line);
            if (words.Count == 0) return true;
            try
            {
                Run(words[0].ToLowerInvariant(), words.Skip(1).ToList(), line);
                return true;
            }
            catch (Exception ex)
            {
                Exception inner = ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                HostOutput.Write("error: " + inner.GetType().Name + ": " + inner.Message);
                return false;
            }
        }

        private static void Run(string command, List<string> a, string line)
        {
            switch (command)
            {
                case "sql":
                    HostOutput.Write("sql: " + HostDatabase.Execute(line.Trim().Substring(3).Trim()) + " rows");
                    break;
                case "user":
                    FormRuntime.UserId = long.Parse(a[0], CultureInfo.InvariantCulture);
                    if (a.Count > 1) FormRuntime.Lcid = int.Parse(a[1], CultureInfo.InvariantCulture);
                    break;
                case "client":
                    FormRuntime.ClientType = a[0].Equals("html", StringComparison.OrdinalIgnoreCase) ? ClientType.HTML : ClientType.WPF;
                    break;
                case "grant":
                    HostDatabase.Execute("INSERT INTO T_SEC_PERMISSION (FUSERID, FOBJECTTYPEID, FPERMISSIONITEMID) VALUES (@user, @form, @item)", new[]
                    {
                        new SqlParam("@user", KDDbType.Int64, FormRuntime.UserId),
                        new SqlParam("@form", KDDbType.String, a[0]),
                        new SqlParam("@item", KDDbType.String, a[1])
                    });
                    break;
                case "open":
                case "child":
                    Dictionary<string, string> ps = new Dictionary<string, string>();
                    foreach (string pair in a.Skip(1))
                    {
                        int eq = pair.IndexOf('=');
                        ps[eq < 0 ? pair : pair.Substring(0, eq)] = eq < 0 ? string.Empty : pair.Substring(eq + 1);
                    }
                    if (command == "open") FormRuntime.Open(a[0], ps);
                    else if (FormRuntime.Current == null) throw new InvalidOperationException("no form is open");
                    else
                    {
                        // a child of the current form, as the main console opens a menu's form in a tab
                        DynamicFormShowParameter child = new DynamicFormShowParameter { FormId = a[0] };
                        foreach (KeyValuePair<string, string> item in ps) child.CustomParams[item.Key] = item.Value;
                        FormRuntime.Current.ShowForm(child);
                    }
                    break;
                case "edit":
                    FormRuntime.Edit(a[0], a[1]);
                    break;
                case "set":
                    FormRuntime.SetValue(a[0], a.Count > 1 ? a[1] : null, a.Count > 2 ? int.Parse(a[2], CultureInfo.InvariantCulture) : -1);
                    break;
                case "f7":
                    FormRuntime.F7(a[0]);
                    break;
                case "pick":
                    FormRuntime.Pick(a[0], a[1]);
                    break;
                case "click":
                    FormRuntime.ButtonClick(a[0]);
                    break;
                case "bar":
                    FormRuntime.BarItemClick(a[0]);
                    break;
                case "entrybar":
                    FormRuntime.EntryBarItemClick(a[0]);
                    break;
                case "op":
                    FormRuntime.Operation(a[0]);
                    break;
                case "select":
                    FormRuntime.Select(a);
                    break;
                case "dblclick":
                    FormRuntime.RowDoubleClick();
                    break;
                case "row":
                    FormRuntime.EntryRows(a[0], a.Skip(1).Select(r => int.Parse(r, CultureInfo.InvariantCulture)).ToList());
                    break;
                case "node":
                    FormRuntime.TreeNodeClick(a[0], false);
                    break;
                case "dblnode":
                    FormRuntime.TreeNodeClick(a[0], true);
                    break;
                case "event":
                    FormRuntime.CustomEvent(a[0], a.Count > 1 ? string.Join(" ", a.Skip(1)) : string.Empty);
                    break;
                case "answer":
                    FormRuntime.Answer((MessageBoxResult)Enum.Parse(typeof(MessageBoxResult), a[0], true));
                    break;
                case "close":
                    FormRuntime.Close(a.Count > 0 ? a[0] : null);
                    break;
                case "show":
                    Show(FormRuntime.Current);
                    break;
                default:
                    throw new InvalidOperationException("unknown command: " + command);
            }
        }

        /// <summary>Prints the form's values, entry rows and the state plug-ins gave its controls.</summary>
        public static void Show(HostView view)
        {
            if (view == null) throw new InvalidOperationException("no form is open");
            HostOutput.Write("form: " + view.FormId);
            foreach (Entity entity in view.BusinessInfo.Entrys)
            {
                if (entity is EntryEntity)
                {
                    DynamicObjectCollection rows = view.HostModel.GetEntityDataObject(entity);
                    HostOutput.Write("entry " + entity.Key + ": " + rows.Count + " rows");
                    for (int i = 0; i < rows.Count; i++)
                    {
                        HostOutput.Write("  " + i + ": " + string.Join("; ", entity.Fields.Select(f => f.Key + "=" + HostView.FormatValue(rows[i][f.PropertyName]))));
                    }
                }
                else
                {
                    foreach (Field field in entity.Fields)
                    {
                        HostOutput.Write("value " + field.Key + "=" + HostView.FormatValue(view.HostModel.DataObject[field.PropertyName]));
                    }
                }
            }
            foreach (KeyValuePair<string, object> item in view.Session) HostOutput.Write("session " + item.Key + "=" + HostView.FormatValue(item.Value));
            foreach (Control control in view.Controls)
            {
                StringBuilder state = new StringBuilder("control " + control.Key + ":");
                if (!control.Visible) state.Append(" hidden");
                if (!control.Enabled) state.Append(" disabled");
                if (!string.IsNullOrEmpty(control.Text)) state.Append(" text=" + control.Text);
                if (control.Value != null) state.Append(" value=" + HostView.FormatValue(control.Value));
                ComboFieldEditor combo = control as ComboFieldEditor;
                if (combo != null && combo.ComboItems.Count > 0) state.Append(" items=" + string.Join(",", combo.ComboItems.Select(i => i.Value + ":" + i.Caption)));
                PrivateComboFieldEditor privateCombo = control as PrivateComboFieldEditor;
                if (privateCombo != null && privateCombo.ComboItems.Count > 0) state.Append(" items=" + string.Join(",", privateCombo.ComboItems.Select(i => i.Value + ":" + i.Caption)));
                TreeView tree = control as TreeView;
                if (tree != null && tree.RootNode != null) state.Append(" tree=" + Tree(tree.RootNode));
                if (tree != null) foreach (TreeNode node in tree.RefreshedNodes.Values) state.Append(" node " + Tree(node));
                ChartControl chart = control as ChartControl;
                if (chart != null) foreach (KDChartSeries series in chart.Series) state.Append(" series " + series.Name + "=" + string.Join(",", series.Points.Select(p => HostView.FormatValue(p.XValue ?? p.XText) + ":" + HostView.FormatValue(p.YValue))));
                EntryGrid grid = control as EntryGrid;
                if (grid != null)
                {
                    foreach (KeyValuePair<string, string> header in grid.Headers) state.Append(" header " + header.Key + "=" + header.Value);
                    foreach (GridCellColor color in grid.ForeColors) state.Append(" color " + color.Key + "[" + color.Row + "]=" + color.Color);
                }
                HostOutput.Write(state.ToString());
                // the nodes a plug-in gave a tree (its data, a search result) and the selected node, on a line of their own
                if (tree != null && (tree.Nodes.Count > 0 || tree.SelectedNodeId != null)) HostOutput.Write("tree " + control.Key + ": nodes=" + string.Join(" ", tree.Nodes.Select(Tree)) + (tree.SelectedNodeId == null ? string.Empty : " selected=" + tree.SelectedNodeId));
            }
        }

        private static string Tree(TreeNode node)
        {
            return node.id + "(" + node.text + ")" + (node.children.Count == 0 ? string.Empty : "[" + string.Join(" ", node.children.Select(Tree)) + "]");
        }

        /// <summary>Words split at blanks; double quotes keep a value with blanks together.</summary>
        public static List<string> Split(string line)
        {
            List<string> words = new List<string>();
            string trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal)) return words;
            StringBuilder word = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in trimmed)
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any) words.Add(word.ToString());
                    word.Clear();
                    any = false;
                }
                else { word.Append(c); any = true; }
            }
            if (any) words.Add(word.ToString());
            return words;
        }
    }
}
