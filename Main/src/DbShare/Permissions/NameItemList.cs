/*
 * Collects the names of denied permission items under one title and, when disposed, appends one
 * summary record to the shared record list. A caller wraps it in a using block, calls the Add
 * overloads, and the record is written at the end of that block. A name is listed only when it is
 * explicitly denied (false) and its parent does not deny it. An item allowed while its parent
 * denies it adds a marker to the text instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Main.DbShare.Permissions;

internal class NameItemList : IDisposable
{
    private readonly string _title;

    private readonly IList<PermissionsTextViewRecord> _recordList;

    private readonly List<string> _list = new List<string>();

    private bool _specialAllow;

    public NameItemList(string title, IList<PermissionsTextViewRecord> recordList)
    {
        _title = title;
        _recordList = recordList;
    }

    public void Add(bool? permission, string name, bool? parentPermission = null)
    {
        // A null parentPermission counts as not denying, and a null permission is unset, so it is
        // not listed. With parent null and permission false the name is listed; with parent false
        // it is skipped as inherited.
        if (!(parentPermission == false) && permission == false)
        {
            _list.Add(name);
        }

        if (parentPermission == false && permission == true)
        {
            _specialAllow = true;
        }
    }

    /// <summary>
    /// The arrays are read in parallel by index, so subNames and any parentPermissions must be at
    /// least as long as permissions. Example: permissions [false, true, false] and subNames [a, b,
    /// c] give "item(a,c)".
    /// </summary>
    public void Add(string itemName, bool?[] permissions, string[] subNames, bool?[] parentPermissions = null)
    {
        List<string> list = new List<string>();
        for (int i = 0; i < permissions.Length; i++)
        {
            if (parentPermissions == null || parentPermissions[i] != false)
            {
                bool? flag = permissions[i];
                if (flag == false)
                {
                    list.Add(subNames[i]);
                }
            }
        }

        if (list.Count > 0)
        {
            string arg = string.Join(",", list);
            _list.Add($"{itemName}({arg})");
        }

        if (parentPermissions == null)
        {
            return;
        }

        for (int j = 0; j < permissions.Length; j++)
        {
            if (parentPermissions[j] == false && (permissions[j] ?? false))
            {
                _specialAllow = true;
                break;
            }
        }
    }

    public void Dispose()
    {
        if (_specialAllow)
        {
            // The marker goes in last, so it follows all the listed names, and it alone is enough
            // to produce a record.
            _list.Add("※個別許可あり");
        }

        if (_list.Count > 0)
        {
            PermissionsTextViewRecord item = new PermissionsTextViewRecord
            {
                Item = _title,
                Text = string.Join(", ", _list)
            };
            _recordList.Add(item);
        }
    }
}
