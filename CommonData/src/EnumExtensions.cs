using System;

namespace CommonData;

/// <summary>
/// Extension forms of the NameAttribute lookups, for callers that write value.GetName().
/// </summary>
public static class EnumExtensions
{
	/// <summary>
	/// Same as NameAttribute.GetName: null when the value has no NameAttribute.
	/// </summary>
	public static string GetName(this Enum value)
	{
		return NameAttribute.GetName(value);
	}
}
