/*
 * Reports whether a field setting exists and whether it is valid.
 */
using System.Windows;
using DataStructure;
using Main.Card.Item;
using UiSupporting;

namespace Main.FieldDefinition
{
    internal interface IFieldSetting
    {
        bool HasSetting();
        bool IsValid();
    }
}
