/*
 * Plain holder for OutputOptionData's saved values: GetContent fills it, and the OutputOptionData
 * constructor reads it back, treating a null instance as all defaults.
 */
namespace Main.Output.Starting;

/// <summary>
/// OutputOptionDataを保存する時に使うクラス。
/// </summary>
public class OutputStartingSettingOptionContent
{
	public string? PrintQueueFullName { get; set; }
	public double BasePositionX { get; set; }
	public double BasePositionY { get; set; }
	public bool UsePrinterSetting { get; set; }
	public string? Folder { get; set; }
	public bool RemakeFolder { get; set; }
	public OutputFileNameType FileNameType { get; set; }
	public OperationAfterOutput Operation { get; set; }
}
