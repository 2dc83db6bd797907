/*
 * View-model for the output settings shared across output types, with each property raising change
 * notification through SetValue. The constructor copies a saved
 * OutputStartingSettingOptionContent, falling back to defaults when it or its members are null,
 * and GetContent copies the fields back for saving. The printer choice is held in a PrinterInfo
 * built from the saved queue name, replaced by SetPrinterInfo and asked for the queue and ticket
 * at output time.
 */
using System.IO;
using System.Printing;
using Main.DbCreation;
using UiSupporting.Mvvm;

namespace Main.Output.Starting;

/// <summary>
/// 出力の設定値のうち共通の物。
/// </summary>
public class OutputOptionData : AbstractViewModel
{
	/// <summary>
	/// Only the queue name from this object goes into GetContent, so a print ticket passed to
	/// SetPrinterInfo is not saved.
	/// </summary>
	private PrinterInfo? _printerInfo;
	private double _basePositionX;
	private double _basePositionY;
	private bool _usePrinterSetting;
	/// <summary>
	/// An empty value means the default folder, which FolderReal resolves.
	/// </summary>
	private string _folder;
	private bool _remakeFolder;
	private OutputFileNameType _fileNameType;
	private OperationAfterOutput _operation;

	/// <summary>
	/// 基準位置X
	/// </summary>
	public double BasePositionX {
		get => _basePositionX;
		set => SetValue(ref _basePositionX, value);
	}

	/// <summary>
	/// 基準位置Y
	/// </summary>
	public double BasePositionY {
		get => _basePositionY;
		set => SetValue(ref _basePositionY, value);
	}

	/// <summary>
	/// プリンターの用紙トレイ設定を使用するか
	/// </summary>
	public bool UsePrinterSetting {
		get => _usePrinterSetting;
		set => SetValue(ref _usePrinterSetting, value);
	}

	/// <summary>
	/// 出力先フォルダ。ここに出力される。
	/// </summary>
	public string Folder {
		get => _folder;
		set => SetValue(ref _folder, value);
	}

	/// <summary>
	/// 出力先フォルダの実際のパスを取得するためのプロパティ。
	/// _folderがnullまたは空のときはDefaultFolderのパス
	/// </summary>
	public string FolderReal => string.IsNullOrEmpty(_folder) ? DefaultFolder : _folder;

	/// <summary>
	/// フォルダ：デフォルト
	/// </summary>
	public string DefaultFolder { get; }

	/// <summary>
	/// フォルダ：既定
	/// </summary>
	public string DefaultFolderName { get; }

	/// <summary>
	/// 再作成するか
	/// </summary>
	public bool RemakeFolder {
		get => _remakeFolder;
		set => SetValue(ref _remakeFolder, value);
	}

	/// <summary>
	/// ファイル名種別
	/// </summary>
	public OutputFileNameType FileNameType {
		get => _fileNameType;
		set => SetValue(ref _fileNameType, value);
	}

	/// <summary>
	/// 出力後の動作
	/// </summary>
	public OperationAfterOutput Operation {
		get => _operation;
		set => SetValue(ref _operation, value);
	}


	public OutputOptionData(OutputStartingSettingOptionContent? content)
	{
		// The default is an "output" subfolder of the document folder given by DbCreator.
		DefaultFolder = Path.Combine(DbCreator.GetDefaultDocumentFolder(), "output");
		DefaultFolderName = $@"ドキュメント > {MainInfo.AppName} > output";

		_printerInfo = new PrinterInfo(content?.PrintQueueFullName);
		_basePositionX = content?.BasePositionX ?? 0d;
		_basePositionY = content?.BasePositionY ?? 0d;
		_usePrinterSetting = content?.UsePrinterSetting ?? false;
		// A null saved folder becomes "", so FolderReal returns DefaultFolder.
		_folder = content?.Folder ?? "";
		_remakeFolder = content?.RemakeFolder ?? false;
		_fileNameType = content?.FileNameType ?? OutputFileNameType.TableName;
		_operation = content?.Operation ?? OperationAfterOutput.OpenFolder;
	}

	/// <summary>
	/// 設定の取得。
	/// </summary>
	public OutputStartingSettingOptionContent GetContent()
	{
		// Reads the backing fields directly, giving values that round-trip through the
		// constructor.
		return new OutputStartingSettingOptionContent {
			PrintQueueFullName = _printerInfo.QueueFullName,
			BasePositionX = _basePositionX,
			BasePositionY = _basePositionY,
			UsePrinterSetting = _usePrinterSetting,
			Folder = _folder,
			RemakeFolder = _remakeFolder,
			FileNameType = _fileNameType,
			Operation = _operation
		};
	}

	public void SetPrinterInfo(string printQueueFullName, PrintTicket? printTicket)
	{
		// Replaces the whole printer info, so the previous queue and ticket are dropped.
		_printerInfo = new PrinterInfo(printQueueFullName, printTicket);
	}

	/// <summary>
	/// プリンターのフルネーム（「\\サーバ\プリンター」このようなもの）。
	/// </summary>
	public string? GetPrintQueueFullName() => _printerInfo.QueueFullName;

	/// <summary>
	/// プリンターとプリントチケットのペアを返す。
	/// </summary>
	public (PrintQueue? queue, PrintTicket? ticket) GetQueueAndTicket(bool useDefaultPrinter) =>
		_printerInfo.GetQueueAndTicket(useDefaultPrinter);
}
