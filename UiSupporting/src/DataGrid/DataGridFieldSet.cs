/*
 * Builds Infragistics grid fields for the view-data type TViewData and adds each one to a single
 * FieldCollection. The expression overloads turn a member-access lambda into a member name with
 * ObjectUtility.GetMemberName and hand it to the string overloads. The string overloads look up
 * the column label for that name on TViewData, apply the edit settings, add the field to the
 * collection and then return it.
 */
using System;
using System.Linq.Expressions;
using DataStructure;
using Infragistics.Windows.DataPresenter;
using UtilitiesLib.Basic;

namespace UiSupporting.DataGrid;

/// <summary>
/// Field群を効果的に作成するためのサポートオブジェクト。
/// </summary>
public class DataGridFieldSet<TViewData>
{
    public FieldCollection FieldCollection { get; }
    /// <summary>
    /// When true, each plain field made by CreateField is marked read-only; CreateTemplateField
    /// ignores this flag.
    /// </summary>
    public bool SetReadOnly { get; }

    public DataGridFieldSet(FieldCollection fieldCollection, bool setReadOnly = false)
    {
        FieldCollection = fieldCollection;
        SetReadOnly = setReadOnly;
    }
    /// <summary>
    /// Wraps the layout's own Fields, so created fields go straight into that layout, and read-only
    /// stays off.
    /// </summary>
    public DataGridFieldSet(FieldLayout fieldLayout) : this(fieldLayout.Fields) { }

    public Field? GetField(string name)
    {
        var index = FieldCollection.IndexOf(name);
        // IndexOf gives a negative index for an unknown name, which becomes null instead of an
        // indexer exception.
        return index >= 0 ? FieldCollection[index] : null;
    }
    public Field? GetField<TRet>(Expression<Func<TViewData, TRet>> e)
    {
        var name = ObjectUtility.GetMemberName(e);
        return GetField(name);
    }
    public Field CreateField(string name, bool? allowEdit = null)
    {
        var displayName = ObjectUtility.GetDisplayName<TViewData>(name);
        var field = new Field(name, displayName);
        if (SetReadOnly)
        {
            field.IsReadOnly = true;
        }
        // Null leaves AllowEdit as it is; true or false overrides it for this one field.
        if (allowEdit != null)
        {
            field.Settings.AllowEdit = allowEdit;
        }
        FieldCollection.Add(field);
        return field;
    }
    public Field CreateField<TRet>(Expression<Func<TViewData, TRet>> e, bool? allowEdit = null)
    {
        var name = ObjectUtility.GetMemberName(e);
        return CreateField(name, allowEdit);
    }
    public TemplateField CreateTemplateField(string name, bool? allowEdit = null)
    {
        var displayName = ObjectUtility.GetDisplayName<TViewData>(name);
        var field = new TemplateField { Name = name, Label = displayName };
        if (allowEdit != null)
        {
            field.Settings.AllowEdit = allowEdit;
        }
        FieldCollection.Add(field);
        return field;
    }
    public TemplateField CreateTemplateField<TRet>(Expression<Func<TViewData, TRet>> e, bool? allowEdit = null)
    {
        var name = ObjectUtility.GetMemberName(e);
        return CreateTemplateField(name, allowEdit);
    }
}
