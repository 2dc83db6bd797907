/*
 * Chooses which status message the status block shows. Accessors from GetAccessor are checked in
 * the order they were created, and the first one with a message wins. If none has a message, the
 * lowest-priority accessor is used, and it carries news messages. UpdateMessage merges repeated
 * requests into one dispatcher pass, which records the chosen info so that a close event can mark
 * it closed and choose again. News selection updates the stored per-user news info and counts at
 * most one showing per day.
 */
using Main.Data;
using Main.Net;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using UiSupporting;
using UiSupporting.UserControls;
using UtilitiesLib.Basic;
using WebApiCommon.News;

namespace Main.StatusArea
{
	public class StatusManager
	{
		public WebPageHelper WebPageHelper { get; }

		private readonly UiGlobal _uiGlobal;
		private readonly StatusMessageBlock _statusMessageBlock;
		/// <summary>
		/// The order in which accessors are added is their priority order, so
		/// StatusMessageAccessorSet's creation order sets which message wins.
		/// </summary>
		private readonly List<StatusMessageAccessor> _accessorList = new List<StatusMessageAccessor>();
		public StatusMessageAccessor LowestPriorityAccessor { get; }
		/// <summary>
		/// Holds the info currently on display, or null when nothing is shown; MessageClosed takes
		/// it and clears it.
		/// </summary>
		private StatusMessageInfo _messageInfo;
		/// <summary>
		/// Set while a BeginInvoke is pending, so further UpdateMessage calls don't queue duplicate
		/// passes.
		/// </summary>
		private bool _isUpdating;
		private readonly object _updatingLock = new object();

		public StatusManager(UiGlobal uiGlobal, StatusMessageBlock statusMessageBlock)
		{
			_uiGlobal = uiGlobal;
			_statusMessageBlock = statusMessageBlock;
			WebPageHelper = new WebPageHelper(uiGlobal);

			// This accessor is kept out of _accessorList; GetCurrentInfo asks it only after every
			// listed accessor returns null.
			LowestPriorityAccessor = new StatusMessageAccessor(this);
			statusMessageBlock.MessageClosed += MessageClosed;
		}

		public StatusMessageAccessor GetAccessor()
		{
			var accessor = new StatusMessageAccessor(this);
			_accessorList.Add(accessor);
			return accessor;
		}
		
		private void MessageClosed(object sender, EventArgs e)
		{
			var messageInfo = _messageInfo;
			if(messageInfo == null)
				return;
			// Clearing this first makes a second close event with no newly shown message return
			// early.
			_messageInfo = null;
			if(ReferenceEquals(messageInfo.Accessor, LowestPriorityAccessor))
				EndNewsUserInfo(messageInfo.Message);

			messageInfo.IsClosed = true;
			UpdateMessage();
		}

		private static void EndNewsUserInfo(string message)
		{
			AppData.UpdateNewsUserInfo(userInfo =>
			{
				var userItem = userInfo.GetUserItem(message);
				if(userItem == null)
					return false;
				userItem.DayCount = 1000;
				return true;
			});
		}

		public void UpdateMessage()
		{
			lock(_updatingLock)
			{
				if(_isUpdating)
					return;
				_isUpdating = true;
			}

			// The pass runs on the status block's UI thread, so callers on any thread can request
			// an update.
			_statusMessageBlock.Dispatcher.BeginInvoke(new Action(UpdateMessageInternal));
		}

		public void UpdateMessageInternal()
		{
			lock(_updatingLock)
			{
				// The flag is reset before the current info is read, so a request arriving during
				// this pass schedules another one.
				_isUpdating = false;
			}

			var messageInfo = _messageInfo = GetCurrentInfo();
			if(messageInfo == null)
			{
				_statusMessageBlock.ClearMessage();
				return;
			}

			_statusMessageBlock.ShowMessage(messageInfo.Message, messageInfo.Action, messageInfo.CanClose);
		}
		
		private StatusMessageInfo GetCurrentInfo()
		{
			// For example, if TopPriority returns null and CellInfo returns info, CellInfo is
			// shown even when AppInfo also has a message.
			foreach(var accessor in _accessorList)
			{
				var messageInfo = accessor.GetInfo();
				if(messageInfo != null)
					return messageInfo;
			}

			return LowestPriorityAccessor.GetInfo();
		}

		public void UpdateNewsMessage()
		{
			var message = GetNewsMessage();
			var messageText = message?.Item1;
			var messageUrl = message?.Item2;
			// With no news or empty text, nothing is set, and any earlier lowest-priority message
			// stays in place.
			if(string.IsNullOrEmpty(messageText))
				return;
			LowestPriorityAccessor.SetMessageUrl(messageText, messageUrl, true);
		}

		private static Tuple<string, string> GetNewsMessage()
		{
			var statuses = AppData.GetNewsInfo().Statuses;
			if(statuses == null || statuses.Length == 0)
				return null;

			string msg = null;
			string url = null;
			AppData.UpdateNewsUserInfo(userInfo =>
			{
				userInfo.Update(statuses);

				var dateSerial = TimeUtility.GetDateSerial(DateTime.Today);
				var statusItem = userInfo.FindTarget(statuses, AppData.ProductVersion, dateSerial);
				if(statusItem == null)
					return false;

				var userItem = userInfo.GetUserItem(statusItem.Msg);
				if(userItem == null)
					return false;

				msg = statusItem.Msg;
				url = statusItem.Url;
				// A showing counts once per day: if LastDay already equals today's serial, the
				// message is still returned but the count is unchanged.
				if(userItem.LastDay < dateSerial)
				{
					userItem.LastDay = dateSerial;
					userItem.DayCount++;
					return true;
				}

				return false;
			});
			// When no status item or user item is found, msg and url stay null, and
			// UpdateNewsMessage skips the result.
			return new Tuple<string, string>(msg, url);
		}
	}

	public class StatusMessageAccessorSet
	{
		public StatusMessageAccessor TopPriority { get; }
		public StatusMessageAccessor ShareDbUpdateProgress { get; }
		public StatusMessageAccessor CellInfo { get; }
		public StatusMessageAccessor CtiErrorStatus { get; }
		public StatusMessageAccessor MainPaneInfo { get; }
		public StatusMessageAccessor AppInfo { get; }

		public StatusMessageAccessorSet(StatusManager statusManager)
		{
			TopPriority = statusManager.GetAccessor();
			ShareDbUpdateProgress = statusManager.GetAccessor();
			CellInfo = statusManager.GetAccessor();
			CtiErrorStatus = statusManager.GetAccessor();
			MainPaneInfo = statusManager.GetAccessor();
			AppInfo = statusManager.GetAccessor();
		}

		/// <summary>
		/// Only four properties can be reached here; any other type, including
		/// ShareDbUpdateProgress and CtiErrorStatus, throws.
		/// </summary>
		public StatusMessageAccessor GetStatusMessageAccessor(StatusMessageType messageType)
		{
			switch(messageType)
			{
			case StatusMessageType.TopPriority:
				return TopPriority;
			case StatusMessageType.CellInfo:
				return CellInfo;
			case StatusMessageType.MainPaneInfo:
				return MainPaneInfo;
			case StatusMessageType.AppInfo:
				return AppInfo;
			default:
				throw new ArgumentOutOfRangeException(nameof(messageType), messageType, null);
			}
		}
	}

	public class StatusMessageInfo
	{
		public string Message { get; }
		public Action Action { get; }
		public bool CanClose { get; }
		public StatusMessageAccessor Accessor { get; }
		/// <summary>
		/// Set by MessageClosed once the shown message is closed.
		/// </summary>
		public bool IsClosed { get; set; }
		public StatusMessageInfo(string message, Action action, bool canClose, StatusMessageAccessor accessor)
		{
			Message = message;
			Action = action;
			CanClose = canClose;
			Accessor = accessor;
		}
	}
}
