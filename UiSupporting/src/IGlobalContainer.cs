/*
 * Disposable container giving UI code shared services: database, data store, permissions, global
 * settings, managers for tables, field widths, conditional formatting, value lists, record
 * selection, cards, multi-value and long-text editing, plus user-name lookup and error display.
 * The table and conditional formatting managers come from methods, the rest from properties.
 */
using System;
using System.Windows;
using DataStructure;
using DataStructure.Config;
using DataStructure.Permissions;
using DataStructure.Storing;
using UiSupporting.ConditionalFormatting;
using UiSupporting.DataGrid;
using UiSupporting.Managers;
using UiSupporting.ValueList;
using WebApiCommon.ShareSpace.UserControl;

namespace UiSupporting
{
    public interface IGlobalContainer : IDisposable
    {
        IDatabase Db { get; }
        DataStore DataStore { get; }
        DbPermissionsHolder DbPermissions { get; }
        UiSupporting.IGlobalSetting GlobalSetting { get; }
        ITableManager GetTableManager();
        IFieldWidthManager FieldWidthManager { get; }
        IConditionalFormattingManager GetConditionalFormattingManager();
        ValueListItemsManager ValueListItemsManager { get; }
        IRecordSelectionManager RecordSelectionManager { get; }
        ICardManager CardManager { get; }
        MultiValueEditManager MultiValueEditManager { get; }
        LongTextEditManager LongTextEditManager { get; }
        string GetUserName(SpaceUserId userId);
        /// <summary>
        /// Owner window and custom message are optional and default to null.
        /// </summary>
        void ShowRestrictionMessage(UiGlobal uiGlobal, RestrictionException exception, Window owner = null, string customMessage = null);
        bool ShowErrorCustom(UiGlobal uiGlobal, EditingResult editingResult, Window owner, string customMessage);
        void Abort();
    }
}
