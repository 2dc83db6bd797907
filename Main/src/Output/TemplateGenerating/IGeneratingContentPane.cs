/*
 * A template generating pane: Initialize gives it the UI global and table, WindowCreated the host
 * window, Done returns a bool, and results come as an Aspose.Cells Workbook and MappingData.
 */
using Aspose.Cells;
using DataStructure;
using Main.Output.Mapping;
using UiSupporting;

namespace Main.Output.TemplateGenerating
{
    public interface IGeneratingContentPane
    {
        string Title { get; }

        Workbook ResultWorkbook { get; }
        MappingData ResultMappingData { get; }

        void Initialize(UiGlobal uiGlobal, ITable table);

        void WindowCreated(TemplateGeneratingWindow window);

        bool Done();

    }
}
