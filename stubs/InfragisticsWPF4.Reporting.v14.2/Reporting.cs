// Stand-in for the Infragistics WPF reporting (a paid product that can't be had): a report of visual sections,
// its settings, and the preview and progress controls, as plain WPF classes with the members the program calls.
// Printing hands each section's visual to WPF's PrintDialog.PrintVisual (one page each, the settings' page range and
// pagination unread); no preview rendering, no theme.
using System;
using System.Collections.ObjectModel;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://infragistics.com/Reporting", "Infragistics.Windows.Reporting")]

namespace Infragistics.Windows.Reporting
{
    public enum HorizontalPaginationMode { Mosaic, Scale }
    public enum RepeatType { None, PageBreak, FirstOccurrence, LevelChange }

    public class ReportSettings : DependencyObject
    {
        public HorizontalPaginationMode HorizontalPaginationMode { get; set; }
        public Thickness Margin { get; set; }
        public System.Windows.Controls.PageRange PageRange { get; set; }
        public PrintQueue PrintQueue { get; set; }
        public RepeatType RepeatType { get; set; }
    }

    public abstract class ReportSection
    {
        public abstract UIElement Visual { get; }
    }

    public class EmbeddedVisualReportSection : ReportSection
    {
        public EmbeddedVisualReportSection(UIElement visual) { Visual = visual; }

        public override UIElement Visual { get; }
    }

    public class TabularReportView { }

    /// <summary>A report: its sections are printed in order, each on its own page.</summary>
    public class Report
    {
        public ReportSettings ReportSettings { get; } = new ReportSettings();
        public ObservableCollection<ReportSection> Sections { get; } = new ObservableCollection<ReportSection>();
        public bool IsCanceled { get; private set; }

        public void Cancel() => IsCanceled = true;

        public void Print(bool showPrintDialog, bool showProgressDialog)
        {
            var dialog = new PrintDialog();
            if (ReportSettings.PrintQueue != null)
                dialog.PrintQueue = ReportSettings.PrintQueue;
            if (showPrintDialog && dialog.ShowDialog() != true)
                return;
            foreach (var section in Sections)
            {
                if (IsCanceled)
                    break;
                if (section.Visual is System.Windows.Media.Visual visual)
                    dialog.PrintVisual(visual, "Report");
            }
        }
    }

    public class ReportProgressControl : Control
    {
        public static readonly RoutedCommand CancelCommand = new RoutedCommand("Cancel", typeof(ReportProgressControl));

        public ReportProgressControl()
        {
            CommandBindings.Add(new CommandBinding(CancelCommand, (s, e) => Report?.Cancel()));
        }

        public Report Report { get; set; }
    }

    public class XamReportPreview : Control
    {
        public Report Report { get; private set; }

        public void GeneratePreview(Report report, bool showProgress, bool showProgressDialog) => Report = report;
    }
}
