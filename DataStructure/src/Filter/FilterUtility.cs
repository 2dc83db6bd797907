/*
 * Lists which filter operators each data type accepts, and which operators are positive rather
 * than negated. The static constructor runs OperatorActionByDataType once for each user data type
 * except Calculation to fill a lookup table, and IsSupportedOperator answers from that table.
 */
using System;
using System.Collections.Generic;

namespace DataStructure.Filter
{
  public static class FilterUtility
  {
    /// <summary>
    /// Keyed by data type; Calculation has no entry, so IsSupportedOperator throws
    /// KeyNotFoundException for it.
    /// </summary>
    private static readonly Dictionary<DataType, HashSet<FilterOperator>> SupporteDictionary;

    static FilterUtility()
    {
      SupporteDictionary = new Dictionary<DataType, HashSet<FilterOperator>>();
      foreach (var dataType in DataTypeDefines.UesrDataTypes)
      {
        if (dataType == DataType.Calculation) continue;

        var set = new HashSet<FilterOperator>();
        OperatorActionByDataType(dataType, op => set.Add(op));
        SupporteDictionary.Add(dataType, set);
      }
    }

    /// <summary>
    /// Only NotEquals and NotContains are negated; any operator not listed here throws.
    /// </summary>
    public static bool IsPositive(FilterOperator filterOperator)
    {
      switch (filterOperator)
      {
        case FilterOperator.NotEquals:
        case FilterOperator.NotContains:
          return false;

        case FilterOperator.Equals:
        case FilterOperator.Contains:
        case FilterOperator.StartsWith:
        case FilterOperator.EndsWith:
        case FilterOperator.GreaterThan:
        case FilterOperator.GreaterEqual:
        case FilterOperator.LessThan:
        case FilterOperator.LessEqual:
        case FilterOperator.Range:
          return true;

        default:
          throw new ArgumentOutOfRangeException(nameof(filterOperator));
      }
    }

    public static void OperatorActionByDataType(DataType actualDataType, Action<FilterOperator> action)
    {
      // Calculation gets no operators at all.
      if (actualDataType == DataType.Calculation) return;

      action(FilterOperator.Equals);
      action(FilterOperator.NotEquals);
      switch (actualDataType)
      {
        case DataType.ShortText:
        case DataType.LongText:
          action(FilterOperator.Contains);
          action(FilterOperator.NotContains);
          action(FilterOperator.StartsWith);
          action(FilterOperator.EndsWith);
          break;
        case DataType.Number:
        case DataType.DateTime:
          action(FilterOperator.GreaterThan);
          action(FilterOperator.GreaterEqual);
          action(FilterOperator.LessThan);
          action(FilterOperator.LessEqual);
          action(FilterOperator.Range);
          break;
        // A type not listed throws here, after the action has already received Equals and
        // NotEquals; if this happens from the static constructor, type initialization fails.
        default:
          throw new ArgumentOutOfRangeException();
        case DataType.TableLink:
        case DataType.AutoLink:
          //特に無し
          break;
      }
    }

    public static bool IsSupportedOperator(DataType actualDataType, FilterOperator op)
    {
      return SupporteDictionary[actualDataType].Contains(op);
    }
  }
}
