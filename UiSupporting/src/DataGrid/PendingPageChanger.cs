using System;

namespace UiSupporting.DataGrid
{
	/// <summary>
	/// Holds page changes and record jumps requested while the records of a grid are being
	/// rebuilt, and replays them afterwards (a newer request replaces an older one).
	/// </summary>
	internal class PendingPageChanger
	{
		private readonly DataGridControllerPendingJob _pendingJob = new DataGridControllerPendingJob();
		private int _runningCount;
		private RecordPosition? _position;

		private class Running : IDisposable
		{
			private PendingPageChanger _owner;

			public Running(PendingPageChanger owner)
			{
				_owner = owner;
				owner._runningCount++;
			}

			public void Dispose()
			{
				if (_owner == null) return;
				_owner._runningCount--;
				_owner = null;
			}
		}

		private bool IsRunning => _runningCount > 0;

		public IDisposable Begin() => new Running(this);

		/// <summary>True when the change was held for later.</summary>
		public bool SetCurrentPage(int page)
		{
			if (!IsRunning) return false;
			_pendingJob.SetCurrentPage(page);
			return true;
		}

		/// <summary>True when the jump was held for later.</summary>
		public bool JumpRecordTo(RecordPosition position)
		{
			if (!IsRunning) return false;
			_position = position;
			return true;
		}

		public void RunPendingJob(DataGridController controller)
		{
			if (IsRunning) return;
			_pendingJob.RunJob(controller);
			if (_position.HasValue)
			{
				var position = _position.Value;
				_position = null;
				controller.JumpRecordTo(position);
			}
		}
	}
}
