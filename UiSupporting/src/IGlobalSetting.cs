/*
 * Application settings: default field visibility, a map URL built from text, and IME options.
 */
using System.Windows;
using UiSupporting.UiUtilities;
using DataStructure;

namespace UiSupporting
{
    public interface IGlobalSetting : IImeOptionSetting
    {        
        Visibility GetDefaultVisibility(IField field);
        string GetMapUrl(string text);
    }
}
