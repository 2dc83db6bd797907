/*
 * Holds a sheet mapping: its type, target sheet index, top-level elements, optional label layout
 * and the highest custom key number in use. It converts to MappingDataContent with GetContent and
 * rebuilds from that content against a table, using an IdCreator built from the table's database.
 * Elements that come back null are dropped. Duplicate clones the content through JsonUtility and
 * rebuilds from it, and Measure passes the call to each top-level element.
 */
using System;
using System.Linq;
using DataStructure;
using DataStructure.Util;
using UtilitiesLib.Basic;

namespace Main.Output.Mapping
{
    public class MappingData
    {
        public MappingType MappingType { get; }
        public int OutputSheetIndex { get; set; }
        public long LastCustomKeyNo { get; set; }
        public IMappingElement[] Elements { get; set; }
        public LabelSettingData LabelSetting { get; set; }

        private MappingData(MappingType mappingType)
        {
            MappingType = mappingType;
        }

        public MappingDataContent GetContent()
        {
            var content = new MappingDataContent
            {
                OutputSheetIndex = OutputSheetIndex,
                LastCustomKeyNo = LastCustomKeyNo,
                Elements = Elements?.Select(e => e.GetContent()).ToArray(),
                LabelSetting = LabelSetting,
            };
            return content;
        }

        /// <summary>
        /// Computes LastCustomKeyNo by scanning the given elements, whereas the content-based
        /// overload takes the stored value as it is.
        /// </summary>
        public static MappingData Create(MappingType mappingType, int outputSheetIndex, IMappingElement[] elements, LabelSettingData labelSetting = null)
        {
            return new MappingData(mappingType)
            {
                OutputSheetIndex = outputSheetIndex,
                LastCustomKeyNo = GetLastCustomKeyNo(elements),
                Elements = elements,
                LabelSetting = labelSetting
            };
        }

        public static MappingData Create(MappingType mappingType, MappingDataContent content, ITable table)
        {
            var idCreator = new IdCreator(table.Db);
            return new MappingData(mappingType)
            {
                OutputSheetIndex = content.OutputSheetIndex,
                LastCustomKeyNo = content.LastCustomKeyNo,
                Elements = GetElements(content.Elements, idCreator, table),
                LabelSetting = content.LabelSetting
            };
        }

        public MappingData Duplicate(ITable table)
        {
            var content = JsonUtility.SerializingClone(GetContent());
            return Create(MappingType, content, table);
        }

        /// <summary>
        /// Null contents give an empty array rather than null, so callers can enumerate Elements
        /// without a null check.
        /// </summary>
        internal static IMappingElement[] GetElements(MappingElementContent[] contents, IdCreator idCreator, ITable table)
        {
            if (contents == null) return new IMappingElement[] { };
            return contents.Select(content => GetElement(content, idCreator, table)).Where(element => element != null).ToArray();
        }

        private static IMappingElement GetElement(MappingElementContent content, IdCreator idCreator, ITable table)
        {
            // On a deleted table every element yields null and GetElements filters them out, so
            // the rebuilt mapping has no elements; unknown element types throw.
            if (table.IsDeleted) return null;

            switch (content.ElementType)
            {
                case MappingElementType.Group:
                    return MappingGroup.Create(content, idCreator, table);
                case MappingElementType.Item:
                    return MappingItem.Create(content, idCreator, table);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Recurses into groups and returns the largest custom key number found; items without
        /// custom values and empty groups count as 0. For example, top-level elements of a group
        /// holding keys 3 and 7 plus a plain item give 7.
        /// </summary>
        private static long GetLastCustomKeyNo(IMappingElement[] elements)
        {
            if (elements == null || elements.Length == 0)
                return 0;

            return elements.Max(e => GetCustomKeyNo(e));
        }

        private static long GetCustomKeyNo(IMappingElement element)
        {
            switch (element.ElementType)
            {
                case MappingElementType.Group:
                    return GetLastCustomKeyNo(((MappingGroup)element).Elements);
                case MappingElementType.Item:
                    var vi = ((MappingItem)element).ValueInfo;
                    if (vi.ValueType == MappingValueType.Custom)
                        return ((MappingCustomValueInfo)vi).CustomKeyNo;
                    break;
            }

            return 0;
        }

        public void Measure()
        {
            if (Elements == null) return;

            foreach (var element in Elements)
            {
                element.Measure();
            }
        }
    }
}
