/*
 * Tree item for the new-template window. It is either a group holding child nodes or a leaf whose
 * factory creates a generating content pane, and the constructor picks its icon style once from
 * IsGroup.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Main.Output.TemplateGenerating;
using Themes;

namespace Main.Output.NewTemplate {
public class TemplateItemViewNode {
    private static readonly Style GroupIconStyle = IconDictionary.GetStyle("FolderIconStyle");
    private static readonly Style ItemIconStyle = IconDictionary.GetStyle("FileIconStyle");

    public string Name { get; }
    public bool IsGroup { get; }
    public Style IconStyle { get; }
    public bool IsExpanded { get; set; }
    /// <summary>
    /// Set only for groups; left null on leaves.
    /// </summary>
    public IList<TemplateItemViewNode> Children { get; set; }
    public string Description { get; set; }
    public Func<IGeneratingContentPane> GetContentPaneFunc { get; set; }

    public TemplateItemViewNode(string name, bool isGroup) {
        Name = name;
        IsGroup = isGroup;
        IconStyle = isGroup ? GroupIconStyle : ItemIconStyle;
    }
}
}
