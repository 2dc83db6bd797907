/*
 * Holds shared definitions: a display-name attribute for enum fields, option and setting-file name
 * tables with their display labels, and a three-part version type. OptionType carries its names
 * through NameAttribute, and NamesDef.GetOptionName returns the same strings from a switch.
 * VersionInfo parses "major.minor.revision" text into an immutable value that can be compared or
 * tested for equality.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

[assembly: AssemblyVersion("1.0.9752.17040")]
namespace CommonData;

/// <summary>
/// Holds display text for an enum field; the static helpers read it back by reflection on the
/// field.
/// </summary>
public class NameAttribute : Attribute
{
	public string Name { get; }

	public NameAttribute(string name)
	{
		Name = name;
	}

	/// <summary>
	/// Returns null when the value is not a declared member, for example (OptionType)3, because
	/// Enum.GetName then yields null. It also returns null when the field has no NameAttribute.
	/// </summary>
	public static string GetName(Enum value)
	{
		Type type = value.GetType();
		string name = Enum.GetName(type, value);
		if (name == null)
		{
			return null;
		}
		return (type.GetField(name)?.GetCustomAttributes(typeof(NameAttribute), inherit: false) as NameAttribute[])?.FirstOrDefault()?.Name;
	}

	public static string GetBodyName(Enum value)
	{
		string name = GetName(value);
		if (name == null)
		{
			return null;
		}
		// Takes the later of an ASCII '(' and a full-width '（', so "A(x)（y）" is cut to "A(x)".
		// "Foo (bar)" gives index 4 and then "Foo" once trailing whitespace is trimmed.
		int num = Math.Max(name.IndexOf('('), name.IndexOf("（", StringComparison.Ordinal));
		if (num < 0)
		{
			return name;
		}
		return name.Substring(0, num).TrimEnd(Array.Empty<char>());
	}
}
/// <summary>
/// Values start at 1, so default(OptionType) is 0 and has no name.
/// </summary>
public enum OptionType
{
	[Name("CTI着信数最大")]
	CtiCountMax = 1,
	[Name("大型DB対応")]
	DbRecordsMax = 2
}
public static class NamesDef
{
	public const string BrirarelProName = "Brirarel PRO";

	public const string CtiConnectorName = "CTIコネクタ";

	public const string PaySpaceName = "有料スペース";

	public const string CtiCountMaxName = "CTI着信数最大";

	public const string DbRecordsMaxName = "大型DB対応";

	public const string GlobalSettingShareSettingName = "global.setting";

	public const string CtiShareSettingName = "cti.setting";

	public const string TableLayoutShareSettingName = "table-layout.setting";

	public const string OutputTemplateShareSettingName = "output-template.setting";

	public const string ConditionalFormattingShareSettingName = "conditional-format.setting";

	public const string CardLayoutShareSettingName = "card-layout.setting";

	public const string DataGridFieldWidthSettingName = "field-width.setting";

	public const string OutputTemplateCategoryName = "tmplex";

	public const string ToolsServerSettingEnvName = "BRIRAREL_TOOLS_SERVER_SETTING";

	/// <summary>
	/// Lists all seven setting-file constants above, in a different order from their declarations.
	/// </summary>
	public static readonly string[] SettingNames = new string[7] { "global.setting", "card-layout.setting", "field-width.setting", "output-template.setting", "table-layout.setting", "conditional-format.setting", "cti.setting" };

	/// <summary>
	/// Returns the same strings as the NameAttribute on each member. Undefined values throw here,
	/// whereas NameAttribute.GetName returns null for them.
	/// </summary>
	public static string GetOptionName(OptionType type) => type switch
	{
		OptionType.CtiCountMax => "CTI着信数最大", 
		OptionType.DbRecordsMax => "大型DB対応", 
		_ => throw new ArgumentOutOfRangeException("type", type, null), 
	};

	public static string SettingDisplayName(string name)
	{
		// Unrecognised names, including null, fall through to the fallback label instead of
		// throwing.
		return name switch
		{
			"global.setting" => "全体", 
			"cti.setting" => "CTI", 
			"table-layout.setting" => "お気に入り条件", 
			"output-template.setting" => "出力テンプレート", 
			"conditional-format.setting" => "条件付き書式", 
			"card-layout.setting" => "カードレイアウト", 
			"field-width.setting" => "フィールドの表示幅", 
			_ => "不明", 
		};
	}
}
public class VersionInfo
{
	public int Major { get; }

	public int Minor { get; }

	public int Revision { get; }

	public VersionInfo(int major, int minor, int revision)
	{
		Major = major;
		Minor = minor;
		Revision = revision;
	}

	private static readonly Regex VerRegex = new Regex("^(?<major>\\d+)\\.(?<minor>\\d+)\\.(?<rev>\\d+)$", RegexOptions.Compiled);

	public static readonly VersionInfo Ver2_2_0 = new VersionInfo(2, 2, 0);

	public static readonly VersionInfo Ver2_3_0 = new VersionInfo(2, 3, 0);

	public static readonly VersionInfo Ver3_0_0 = new VersionInfo(3, 0, 0);

	public static readonly VersionInfo Ver3_1_0 = new VersionInfo(3, 1, 0);

	public static readonly VersionInfo Ver3_2_0 = new VersionInfo(3, 2, 0);

	public static readonly VersionInfo Ver3_3_0 = new VersionInfo(3, 3, 0);

	public static readonly VersionInfo Ver4_0_0 = new VersionInfo(4, 0, 0);

	public static readonly VersionInfo Ver4_9_0 = new VersionInfo(4, 9, 0);

	public static readonly VersionInfo Ver5_0_0 = new VersionInfo(5, 0, 0);

	public static readonly VersionInfo Ver5_1_0 = new VersionInfo(5, 1, 0);

	public static readonly VersionInfo Ver5_2_0 = new VersionInfo(5, 2, 0);

	public static readonly VersionInfo Ver6_0_0 = new VersionInfo(6, 0, 0);

	public static readonly VersionInfo Ver6_1_0 = new VersionInfo(6, 1, 0);

	public static readonly VersionInfo Ver6_2_0 = new VersionInfo(6, 2, 0);

	public static readonly VersionInfo Ver6_3_0 = new VersionInfo(6, 3, 0);

	public static readonly VersionInfo Ver6_5_0 = new VersionInfo(6, 5, 0);

	public static readonly VersionInfo Ver7_0_0 = new VersionInfo(7, 0, 0);

	public static readonly VersionInfo Ver7_1_0 = new VersionInfo(7, 1, 0);

	public static readonly VersionInfo Ver8_0_0 = new VersionInfo(8, 0, 0);

	/// <summary>
	/// Returns null instead of throwing for null input, a pattern mismatch, or a part too large for
	/// int such as "99999999999.0.0". Surrounding whitespace is trimmed first, so " 2.3.0 " parses.
	/// </summary>
	public static VersionInfo Parse(string ver)
	{
		if (ver == null)
		{
			return null;
		}
		Match match = VerRegex.Match(ver.Trim());
		if (!match.Success)
		{
			return null;
		}
		int major;
		int minor;
		int revision;
		if (!int.TryParse(match.Groups["major"].Value, out major) || !int.TryParse(match.Groups["minor"].Value, out minor) || !int.TryParse(match.Groups["rev"].Value, out revision))
		{
			return null;
		}
		return new VersionInfo(major, minor, revision);
	}

	public override string ToString()
	{
		return $"{Major}.{Minor}.{Revision}";
	}

	public override int GetHashCode()
	{
		// Packs each part into 10 bits: 2.3.0 gives ((2<<10)|3)<<10 = 2100224. Parts above 1023
		// overlap bits, but equal versions still hash alike.
		return (Major << 10 | Minor) << 10 | Revision;
	}

	protected bool Equals(VersionInfo other)
	{
		if (Major == other.Major && Minor == other.Minor)
		{
			return Revision == other.Revision;
		}
		return false;
	}

	public override bool Equals(object obj)
	{
		VersionInfo versionInfo = obj as VersionInfo;
		if (versionInfo == null)
		{
			return false;
		}
		// The class defines no == operator, so this is a reference check that skips the field
		// comparison.
		if (versionInfo == this)
		{
			return true;
		}
		return Equals(versionInfo);
	}

	/// <summary>
	/// Compares major, then minor, then revision, and stops at the first part that differs. A null
	/// argument gives false.
	/// </summary>
	public bool IsLessThan(VersionInfo other)
	{
		if (other == null)
		{
			return false;
		}
		if (Major < other.Major)
		{
			return true;
		}
		if (Major > other.Major)
		{
			return false;
		}
		if (Minor < other.Minor)
		{
			return true;
		}
		if (Minor > other.Minor)
		{
			return false;
		}
		return Revision < other.Revision;
	}

	public bool IsGreaterThan(VersionInfo other)
	{
		// A null argument gives true, so null ranks below every version here, just as
		// IsLessThan(null) is false. For example, 3.1.0 against 3.0.5 returns true at the minor
		// check (1 > 0).
		if (other == null)
		{
			return true;
		}
		if (Major > other.Major)
		{
			return true;
		}
		if (Major < other.Major)
		{
			return false;
		}
		if (Minor > other.Minor)
		{
			return true;
		}
		if (Minor < other.Minor)
		{
			return false;
		}
		return Revision > other.Revision;
	}
}
public interface INamedElement
{
	string Name { get; }
}
