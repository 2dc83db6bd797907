/*
 * Public COM-visible entry point that subscribes to the process-wide CtiSystemCore and passes each
 * incoming call on to PhoneCalled. Start and Stop attach to and detach from the core's SharedInfo
 * event. Calls whose sender reseller key differs from ResellerKey are dropped. Accepted calls are
 * raised on EventDispatcher while its thread is alive; otherwise they go into a queue that a
 * background task drains. Exceptions from handlers are swallowed on both paths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Threading;

using ObriBex.Internal;

namespace ObriBex
{
    [Guid("10BE8A3D-A1D3-474D-8D3D-A033E9BA18EB")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ICtiSystem))]
    [ComSourceInterfaces(typeof(ICtiEvent))]
    [ComVisible(true)]
    [Description("電話連携(CTI)を行います。")]
    public class CtiSystem : ICtiSystem
    {
        [Description("リセラーキー。CTIコネクタで利用する場合に指定して下さい。")]
        public string ResellerKey { get; set; }

        [ComVisible(false)]
        public delegate void PhoneCalledEventHandler(ICtiSystem sender, ICtiCallInfo info);

        [Description("電話着信時に呼び出されます。")]
        public event PhoneCalledEventHandler PhoneCalled;

        [Description("イベントを実行するための Dispatcher です。Window.Dispatcher を指定すると UI スレッドにてイベントが呼び出されます。(UI 操作で BeginInvoke() が不要になります)")]
        public Dispatcher EventDispatcher { get; set; }

        /// <summary>
        /// Passing the core's access key is what makes GetInstance return the shared instance
        /// instead of null.
        /// </summary>
        private readonly CtiSystemCore _core = CtiSystemCore.GetInstance("cti-2017/02/17");
        private Task _evenTask;
        private readonly Queue<Action> _actionQueue = new Queue<Action>();

        private bool _isStarted;

        public CtiSystem()
        {
            // Only interactive sessions capture the creating thread's dispatcher. Non-interactive
            // processes leave it null, so events go through the queue.
            if (Environment.UserInteractive)
                EventDispatcher = Dispatcher.CurrentDispatcher;
        }

        [Description("電話着信の受信を開始します。")]
        public void Start()
        {
            if (_isStarted)
                return;
            // If the core cannot open its listening channel, this instance stays stopped, and a
            // later Start tries again.
            if (!_core.Start())
                return;

            _core.SharedInfo.PhoneCalled += SharedInfoPhoneCalled;
            _isStarted = true;
        }

        [Description("電話着信の受信を終了します。")]
        public void Stop()
        {
            if (!_isStarted)
                return;

            _core.SharedInfo.PhoneCalled -= SharedInfoPhoneCalled;
            _core.Stop();
            _isStarted = false;
        }

        private void SharedInfoPhoneCalled(object sender, PhoneCalledEventArgs e)
        {
            if (!_isStarted)
                return;
            var info = e.Info;
            if (info == null)
                return;

            // Two nulls also match. When the call carries no sender info and ResellerKey is unset,
            // the call is delivered.
            if (e.Sender?.ResellerKey != ResellerKey)
            {
                if (e.Sender?.IsDevelopingMode ?? false)
                    Trace.WriteLine("[ObriBex Library] 着信通知エラー: CtiSystem の ResellerKey が" + (ResellerKey == null ? "設定されていません。" : "不正です。"));
                return;
            }

            Action act = () =>
            {
                try
                {
                    PhoneCalled?.Invoke(this, info);
                }
                catch (Exception)
                {
                    // 利用側のエラーは無視
                }
            };
            var dp = GetEventDispatcher();
            if (dp == null)
            {
                lock (_actionQueue)
                {
                    _actionQueue.Enqueue(act);
                    // A task is created only when none is draining the queue. RunActions clears
                    // this field under the same lock, so an action enqueued after the queue
                    // empties starts a fresh task.
                    if (_evenTask == null)
                    {
                        _evenTask = new Task(RunActions);
                        _evenTask.Start();
                    }
                }

            }
            else
                dp.BeginInvoke(act);
        }

        private Dispatcher GetEventDispatcher()
        {
            var dp = EventDispatcher;
            if (dp == null)
                return null;
            // A dispatcher whose thread has ended would never run BeginInvoke work, so the queue
            // path is used instead.
            if (!dp.Thread.IsAlive)
                return null;
            return dp;
        }

        private void RunActions()
        {
            while (true)
            {
                Action act;
                lock (_actionQueue)
                {
                    if (_actionQueue.Count == 0)
                    {
                        _evenTask = null;
                        break;
                    }
                    act = _actionQueue.Dequeue();
                }
                // This runs outside the lock, so a slow handler does not block new calls from
                // being enqueued.
                act();
            }
        }
    }
}
