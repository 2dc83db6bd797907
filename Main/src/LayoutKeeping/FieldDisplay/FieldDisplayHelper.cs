/*
 * Base for the helpers that open the field display dialog: a subclass gives the title and builds
 * tree nodes from its layout, and ShowSetting drives the whole exchange. ShowSetting builds the
 * nodes under the database access lock, shows the modal dialog, and runs each top-level node's
 * apply action only on OK. ReduceContent and GetViewNodeCheck are the building blocks subclasses
 * call. The first strips a layout down to its field layout. The second turns one band of it, and
 * all its child bands recursively, into a node with one record per field.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DataStructure;
using UiSupporting;
using UiSupporting.DataGrid;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;

// FieldDisplaySettingWindow の共通処理を持ちます。

namespace Main.LayoutKeeping.FieldDisplay;

internal abstract class FieldDisplayHelper
{
    private readonly UiGlobal _uiGlobal;
        
    protected abstract string GetTitle();
    protected abstract void GetViewNodeList(IList<FieldDisplayViewNode> nodes);
        
    private IDatabase Db => _uiGlobal.Db;
        
    protected Window OwnerWindow { get; set; }

    protected virtual bool AlwaysCustomOrder => false;

    protected virtual string GetTreeHeader()
    {
        return "階層";
    }

    protected virtual string GetActiveNodeName()
    {
        return null;
    }

    protected FieldDisplayHelper(UiGlobal uiGlobal)
    {
        _uiGlobal = uiGlobal;
    }

    // フィールド表示設定ウィンドウを開きます。
    // true が返されたとき、設定が更新されています。
    public bool ShowSetting()
    {
        string title             = GetTitle();
        string treeHeader        = GetTreeHeader();
        var    viewNodeList      = new List<FieldDisplayViewNode>();
        // Only node building runs under the lock; it is released before the modal dialog opens, so
        // it is not held while the user edits.
        using (Db.BeginAccessLock())
        {
            GetViewNodeList(viewNodeList);
        }

        string activeNodeName = GetActiveNodeName();
        var                       window             = new FieldDisplaySettingWindow(_uiGlobal, title, treeHeader, AlwaysCustomOrder, viewNodeList, activeNodeName);
        if (OwnerWindow != null)
            window.Owner = OwnerWindow;
        bool? isOk = window.ShowDialog();
        // Cancel or closing the window gives false or null; then no apply action runs and the
        // edited nodes are dropped.
        if (isOk != true)
            return false;
        // Only top-level nodes are applied; their child nodes were built from the same field
        // layout content, which the root's apply action passes back as a whole.
        foreach (FieldDisplayViewNode viewNode in viewNodeList)
        {
            viewNode.ApplyAction();
        }
        return true;
    }

    // レイアウト内容をフィールドレイアウトの複製だけを持つ内容に絞ります。
    protected T ReduceContent<T>(T content) where T : TableLayoutBaseContent, new()
    {
        var newContent = content.FieldLayout.SerializingClone();
        newContent.HasFieldOrder = AlwaysCustomOrder ? true : default(bool?);
        // Only the field layout is carried into the new T; other parts of the original content are
        // not copied, so the later set call receives field-layout-only content.
        var reduceContent = new T();
        reduceContent.FieldLayout = newContent;
        return reduceContent;
    }
    
    protected T GetViewNodeCheck<T>(
        string nodeName,
        ITable table,
        IBand band,
        bool isVisible,
        DataGridFieldLayoutContent content) where T : FieldDisplayViewNode, new()
    {
        // A band with no entry in the layout content gives null, and that band and its whole
        // subtree get no node.
        var bandContent = GetBandContent(content, band.Id);
        if (bandContent == null)
            return null;

        var viewNode = new T
        {
            Name        = nodeName,
            IsChecked   = isVisible,
            Table       = table,
            Band        = band,
            BandContent = bandContent
        };

        SetViewRecords(viewNode, band, bandContent, _uiGlobal.GlobalSetting);
        if (viewNode.KeepFieldOrder || AlwaysCustomOrder)
            viewNode.SortRecordsByPosition();

        var childViewNodes = new List<FieldDisplayViewNodeCheck>();
        // With no hidden child names the set stays null, so Contains below yields null, which is
        // not true, and every child counts as visible; with names ["B"] only the child whose grid
        // band name is "B" starts unchecked.
        var hiddenBandNameSet = bandContent.HiddenChildBandNames?.Length > 0
            ? new HashSet<string>(bandContent.HiddenChildBandNames) : null;
        foreach (var child in band.GetChildren())
        {
            string bandName  = DataGridFieldManager.GetBandName(child.Id);
            bool   childVisible = hiddenBandNameSet?.Contains(bandName) != true;

            // Children always use the checkbox node type, even under a root without one, so each
            // child band can be hidden on its own; recursion ends at bands with no children.
            var childViewNode = GetViewNodeCheck<FieldDisplayViewNodeCheck>(child.Name, table, child, childVisible, content);
            if (childViewNode != null)
                childViewNodes.Add(childViewNode);
        }
            
        if (childViewNodes.Count > 0)
            viewNode.Children = childViewNodes;
        return viewNode;
    }

    private static readonly HashSet<string> EmptyNameSet = new HashSet<string>();

    // バンドのフィールドから表示レコードを作成してノードに追加します。
    private static void SetViewRecords(
        FieldDisplayViewNode viewNode,
        IBand                band, 
        DataGridBandContent         content,
        IGlobalSetting setting)
    {
        var fieldContentDictionary = content.Fields.ToDictionary(c => c.Name);
        var fixFieldNameSet        = content.FixFieldNames?.Length > 0 ? new HashSet<string>(content.FixFieldNames) : EmptyNameSet;
        var hiddenNameSet          = content.HiddenFieldNames?.Length > 0 ? new HashSet<string>(content.HiddenFieldNames) : EmptyNameSet;
        var visibleNameSet         = content.VisibleFieldNames?.Length > 0 ? new HashSet<string>(content.VisibleFieldNames) : EmptyNameSet;

        // Visible names win over hidden ones: a field listed in both is shown, and a field in
        // neither falls back to the global setting's default visibility.
        bool IsVisible(IField field, string name)
        {
            if (visibleNameSet.Contains(name))
                return true;
            if (hiddenNameSet.Contains(name))
                return false;
            return setting.GetDefaultVisibility(field) == Visibility.Visible;
        }
            
        // Records follow the band's field order, and fields without an entry in the layout content
        // are skipped, so only fields the layout knows are listed.
        foreach (var field in band.GetFields())
        {
            string fieldName = DataGridFieldManager.GetFieldName(field.Id);
            if (fieldContentDictionary.TryGetValue(fieldName, out var fieldContent))
            {
                var record = new FieldDisplayViewRecord()
                {
                    FieldId      = field.Id,
                    FieldContent = fieldContent,
                    Name         = field.Name,
                    IsVisible    = IsVisible(field, fieldName),
                    IsFixed      = fixFieldNameSet.Contains(fieldName)
                };
                viewNode.AddRecord(record);
            }
        }
    }
        
    private static DataGridBandContent GetBandContent(
        DataGridFieldLayoutContent content,
        BandId            bandId)
    {
        if (content == null)
            return null;
        var bands = content.Bands;
        if (bands == null)
            return null;
        return bands.FirstOrDefault(b => b.Band == bandId.Value);
    }
}
