/*
 * Groups a user's settings as plain properties with no logic. Export covers the path, format,
 * character code and whether the first line holds item names. Print and output preview each keep a
 * window layout.
 */
using System.IO;
using Main.FileExchange.Export;
using Main.LayoutKeeping;

namespace Main.Data
{
	public class UserProfile
	{
		public ExportSetting Export { get; set; }
		public PrintSetting Print { get; set; }
		public OutputPreviewSetting OutputPreview	{get;set;}
	}
	public class ExportSetting
	{
		public string Path { get; set; }
		public ExportFormat Format { get; set; }
		public ExportCharCode CharCode { get; set; }
		public bool FirstLineIsItemName { get; set; }
	}
	public class PrintSetting
	{
		public bool IsOpenPrinterSetting { get; set; }
		public WindowLayoutContent WindowLayout { get; set; }
	}
	public class OutputPreviewSetting
	{
		public WindowLayoutContent WindowLayout { get; set; }
	}
}
