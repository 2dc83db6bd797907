/*
 * Flattens a CtiPopupInfo into plain ints, longs and strings and rebuilds it again. GetData turns
 * enums into ints and dates into tick counts. It writes -1 or 0 where the history, calling time or
 * destination terminal is absent. GetCtiPopupInfo reverses this through the Get helpers, which map
 * those markers back to null or DateTime.MinValue.
 */
using Cti;
using Cti.Com;
using Main.Cti.Popup;
using System;
using WebApiCommon.License;

namespace Main.Cti
{
	public class CtiEventData
	{
		public class DetailData
		{
			public CtiPopupTelSearchResult SearchResult { get; set; }

			public int RepeatCount { get; set; }

			public long LatestCalledTicks { get; set; }

			public long CallingDateTimeTicks { get; set; }

			public long DestTerminal { get; set; }

			public string DestTerminalName { get; set; }
		}

		public string PopupId { get; set; }

		public int CtiType { get; set; }

		public string TelNo { get; set; }

		public int TelPort { get; set; }

		public string TelNoTo { get; set; }

		public DetailData Detail { get; set; }

		public string ComPort { get; set; }

		public static CtiEventData GetData(string popupId, CtiPopupInfo popupInfo)
		{
			TelInfo telInfo = popupInfo.TelInfo;
			CtiPopupHistoryInfo historyInfo = popupInfo.HistoryInfo;
			// When historyInfo is null, both RepeatCount and LatestCalledTicks become -1.
			// GetHistoryInfo reads that as meaning there is no history.
			return new CtiEventData
			{
				PopupId = popupId,
				CtiType = (int)telInfo.CtiType,
				TelNo = telInfo.TelNo,
				TelPort = (int)telInfo.TelPort,
				TelNoTo = telInfo.TelNoTo,
				Detail = new DetailData
				{
					SearchResult = popupInfo.SearchResult,
					RepeatCount = (historyInfo?.RepeatCount ?? (-1)),
					LatestCalledTicks = ((historyInfo != null) ? historyInfo.LatestCalled.Ticks : (-1)),
					CallingDateTimeTicks = ((popupInfo.CallingDateTime == DateTime.MinValue) ? 0 : popupInfo.CallingDateTime.Ticks),
					DestTerminal = (popupInfo.DestTerminal?.TerminalId.Id ?? 0),
					DestTerminalName = popupInfo.DestTerminal?.Name
				},
				ComPort = telInfo.ComPort
			};
		}

		public CtiPopupInfo GetCtiPopupInfo()
		{
			// If Detail is null, SearchResult falls back to None and the history and terminal are
			// null.
			return new CtiPopupInfo
			{
				TelInfo = GetTelInfo(),
				SearchResult = (Detail?.SearchResult ?? CtiPopupTelSearchResult.None),
				HistoryInfo = GetHistoryInfo(),
				CallingDateTime = GetCallingDateTime(),
				DestTerminal = GetDestTerminal()
			};
		}

		public TelInfo GetTelInfo()
		{
			// Casts the stored ints back to their enums, undoing the int casts in GetData.
			return new TelInfo((CtiType)CtiType, TelNo, (TelPort)TelPort, TelNoTo, ComPort);
		}

		public CtiPopupHistoryInfo GetHistoryInfo()
		{
			// A negative value in either field is enough to drop the whole history and return
			// null.
			if (Detail == null || Detail.RepeatCount < 0 || Detail.LatestCalledTicks < 0)
			{
				return null;
			}
			return new CtiPopupHistoryInfo
			{
				RepeatCount = Detail.RepeatCount,
				LatestCalled = new DateTime(Detail.LatestCalledTicks)
			};
		}

		public DateTime GetCallingDateTime()
		{
			// DateTime.MinValue has 0 ticks, so a 0 written by GetData comes back as MinValue.
			if (Detail == null || Detail.CallingDateTimeTicks <= 0)
			{
				return DateTime.MinValue;
			}
			return new DateTime(Detail.CallingDateTimeTicks);
		}

		private TerminalInfo GetDestTerminal()
		{
			// A terminal id of 0 means no destination, so DestTerminalName is not used.
			if (Detail == null || Detail.DestTerminal == 0)
			{
				return null;
			}
			return new TerminalInfo
			{
				TerminalId = TerminalId.Get(Detail.DestTerminal),
				Name = Detail.DestTerminalName
			};
		}
	}
}
