/*
 * Carries the id resolver for one database and shifts stored date ticks so that a relative filter
 * keeps its distance from today.
 */
using System;
using DataStructure;
using DataStructure.Util;
using Brirarel;
using JetBrains.Annotations;
using UtilitiesLib.Basic;

namespace Main.Parts.Filter {
	public class FilterContentParam {
		private readonly long _offsetTicks; // 0のときは相対日付ではない

		[NotNull]
		public IdCreator IdCreator { get; }

		public FilterContentParam([NotNull] IDatabase db, [NotNull] FilterContent content) {
			IdCreator = new IdCreator(db);
			if (content.IsRelativeDate) {
				var baseDate = TimeUtility.ParseDateSerial(content.BaseDateSerial);
				// If the base date was five days before today, the offset is five days, so every
				// stored date moves five days later.
				_offsetTicks = DateTime.Today.Ticks - baseDate.Ticks;
			} else {
				_offsetTicks = 0L;
			}
		}

		public long GetTicks(long dateTimeTicks) {
			if (dateTimeTicks < 0) // 空白日付や、まだ未設定（idが負）
				return dateTimeTicks;
			return dateTimeTicks + _offsetTicks;
		}
	}
}
