/*
 * Wraps a single option type so that a list of options can be applied to a Restriction.
 */
using CommonData;

namespace DataStructure.Config
{
	public class OptionArg
	{
		public OptionType Type { get; set; }

		public OptionArg(OptionType type)
		{
			Type = type;
		}
	}
}
