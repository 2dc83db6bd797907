/*
 * Extension methods for TermData: one reports whether termData and its Ps are both non-null, and
 * the other builds a SecureTerminal from the terminal Id, Ps and the given dps.
 */
using DataStructure.Net;

namespace Main.Data.Sub {
	static class TermDataExtentions {
		public static bool IsInitialized(this TermData termData) {
			if(termData == null) {
				return false;
			}
			if(termData.Ps == null) {
				return false;
			}
			return true;
		}

		public static SecureTerminal GetSecureTerminal(this TermData termData, long[] dps) {
			long termId = 0;
			long[] term_Ps = null;
			// A null termData gives Terminal 0 and Ps null, while Dps is still set from the
			// argument.
			if(termData != null) {
				termId = termData.Terminal.Id;
				term_Ps = termData.Ps;
			}
			return new SecureTerminal {
				Terminal = termId,
				Ps = term_Ps,
				Dps = dps,
			};
		}
	}
}
