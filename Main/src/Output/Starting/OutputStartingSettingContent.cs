namespace Main.Output.Starting;

/// <summary>
/// 保存する値を入れるクラス。
/// </summary>
public class OutputStartingSettingContent
{
	/// <summary>
	/// 出力テンプレートID
	/// </summary>
	public int? TemplateId { get; set; }

	/// <summary>
	/// 出力種別
	/// </summary>
	public OutputType OutputType { get; set; }

	/// <summary>
	/// 出力オプション
	/// </summary>
	public OutputStartingSettingOptionContent Option { get; set; }
}
