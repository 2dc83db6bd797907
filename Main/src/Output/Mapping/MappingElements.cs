/*
 * Types for output mapping: drawing states, the element contract with key, name, rect, content and
 * Measure, and enums for element, group and value kinds.
 */
using System.Windows;
using CommonData;

namespace Main.Output.Mapping
{
    public enum DrawingElementType
    {
        /// <summary>
        /// None is -1, so Active takes 0 and the default value of this enum is Active.
        /// </summary>
        None = -1,
        Active,
        Hover,
        Normal,
        Background
    }

    public interface IMappingElement
    {
        MappingElementType ElementType { get; }
        string PartKey { get; }
        string Name { get; }
        ElementRect ElementRect { get; }

        MappingElementContent GetContent();

        void Measure();
    }

    public enum MappingElementType
    {
        Group = 1,
        Item = 2
    }

    public enum MappingGroupType
    {
        Table = 1,
        ChildRecords = 2,
        RefTable = 3,
    }

    public enum MappingValueType
    {
        Field = 1,
        Custom = 2,
    }
 }
