/*
 * Represents one incoming-call group as a grid row and converts it to and from DestGroupItem.
 * CreateRecords builds rows from a DestGroupSetting, marking Show for ids listed in an optional
 * assign setting; GetSetting turns a row back into an item and stores the color as a code.
 * Terminal names in Description come from a terminal list set by the owner, which stays null
 * unless the database is shared.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using CommonData;
using Cti;
using UiSupporting;
using UiSupporting.Mvvm;
using UtilitiesLib.Basic;
using WebApiCommon.License;
using WebApiCommon.ShareSpace;

namespace Main.Cti.DestGroup
{
  public class DestGroupViewRecord : AbstractViewModel
  {
    /// <summary>
    /// New rows start with the default popup color, which is also the first palette entry.
    /// </summary>
    private Color _popupColor = CtiPopupManager.GetDefaultPopupColor();
    private System.Collections.Generic.IList<TerminalProperty> _terminalPropertieList;
    public long GroupId { get; set; }
    [DisplayName("表示")]
    public bool Show { get; set; }
    [DisplayName("グループ名")]
    public string GroupName { get; set; }
    [DisplayName("着信PC")]
    public TerminalComboValue TerminalComboValue
    {
      get => new TerminalComboValue(Terminal);
      // A null combo value clears the terminal to TerminalId.Empty.
      set => Terminal = value?.TerminalId ?? TerminalId.Empty;
    }
    public TerminalId Terminal { get; set; }
    [DisplayName("着信機器")]
    public CtiType DeviceType { get; set; }
    [DisplayName("着信番号/COM")]
    public string Detail { get; set; }
    [DisplayName("履歴保存")]
    public bool SaveHistory { get; set; } = true;
    [DisplayName("ポップアップ色")]
    public Color PopupColor
    {
      get => _popupColor;
      set
      {
        // PopupColorBrush is derived from PopupColor, so its change is raised whenever SetValue
        // reports that the color changed.
        if (SetValue(ref _popupColor, value))
        {
          OnPropertyChanged(nameof(PopupColorBrush));
        }
      }
    }
    public Brush PopupColorBrush => DestGroupItem.GetPopupBrush(PopupColor);
    [DisplayName("詳細")]
    public string Description => GetDescription();
    [DisplayName("削除")]
    public string DeleteButton => "削除";
    public static DestGroupViewRecord[] CreateRecords(DestGroupSetting destGroup,
                                                      System.Collections.Generic.IList<TerminalProperty> terminalPropertieList,
                                                      DestGroupAssignSetting assign = null)
    {
      DestGroupItem[] items = destGroup?.Items;
      if (items == null)
      {
        // A null setting or a null item array gives an empty array.
        return new DestGroupViewRecord[0];
      }
      long[] showGroupIds = assign?.ShowGroupIds;
      // Without an assign setting or its id list the set is empty and every row's Show is false.
      var idSet = showGroupIds == null
                    ? new HashSet<long>()
                    : new HashSet<long>(showGroupIds);
      return items.Select(item => new DestGroupViewRecord(item, idSet.Contains(item.GroupId), terminalPropertieList))
                  .ToArray();
    }

    private string GetDescription()
    {
      var conditions = new System.Collections.Generic.List<string>();
      void Put(string propertyName, string value)
      {
        string keyName = ObjectUtility.GetDisplayName<DestGroupViewRecord>(propertyName);
        conditions.Add(keyName + "=" + value);
      }

      // 着信先PC
      if (_terminalPropertieList != null)
      {
        if (!Terminal.IsEmpty)
        {
          // The terminal part is added only when a list is set and the terminal is not empty; an
          // id missing from the list shows "<不明なPC>".
          string terminalName = _terminalPropertieList.FirstOrDefault(t => t.GetTerminalId() == Terminal)?.Name ?? "<不明なPC>";
          Put(nameof(TerminalComboValue), terminalName);
        }
      }
      
      // 着信機器
      if (DeviceType != CtiType.None)
      {
        Put(nameof(DeviceType), NameAttribute.GetName(DeviceType));
      }

      // 着信番号
      if (!string.IsNullOrEmpty(Detail))
      {
        Put(nameof(Detail), Detail);
      }

      // Example: a device type set and Detail "100" give "着信機器=<device name>, 着信番号/COM=100"; with
      // no conditions the text is "すべての着信".
      return conditions.Count > 0
               ? string.Join(", ", conditions)
               : "すべての着信";
    }

    public DestGroupViewRecord()
    {
    }

    public DestGroupViewRecord(DestGroupItem item, bool show, System.Collections.Generic.IList<TerminalProperty> terminalPropertieList)
    {
      GroupId = item.GroupId;
      Show = show;
      GroupName = item.GroupName;
      Terminal = item.Terminal;
      DeviceType = item.DeviceType;
      Detail = item.Detail;
      SaveHistory = item.SaveHistory;
      PopupColor = item.PopupColor;
      SetTerminalPropertieList(terminalPropertieList);
    }
    
    /// <summary>
    /// Show and the terminal list are not carried into the item; the color is stored as its code.
    /// </summary>
    public DestGroupItem GetSetting()
    {
      return new DestGroupItem
             {
               GroupId = GroupId,
               GroupName = GroupName,
               Terminal = Terminal,
               DeviceType = DeviceType,
               Detail = Detail,
               SaveHistory = SaveHistory,
               PopupColorCode = UiExtentions.GetColorCode(PopupColor),
             };
    }
    
    public void SetTerminalPropertieList(System.Collections.Generic.IList<TerminalProperty> terminalPropertieList)
    {
      _terminalPropertieList = terminalPropertieList;
    }

    /// <summary>
    /// Read by the window's color picker, which fills every slot past the last entry with black.
    /// </summary>
    public static readonly Color[] PaletteColors =
    {
      CtiPopupManager.GetDefaultPopupColor(),
      Color.FromRgb(0xec, 0xec, 0xc1),
      Color.FromRgb(0xce, 0xec, 0xc1),
      Color.FromRgb(0xc1, 0xec, 0xe5),
      Color.FromRgb(0xc6, 0xc1, 0xec),
      Color.FromRgb(0xec, 0xc1, 0xec),
      Color.FromRgb(0xec, 0xc1, 0xc1),
      Color.FromRgb(0xff, 0x47, 0x47),
      Color.FromRgb(0x57, 0x94, 0xff),
      Color.FromRgb(0xf0, 0xf0, 0xf0),
    };
  }
}
