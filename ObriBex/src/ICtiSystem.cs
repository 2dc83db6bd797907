/*
 * COM default interface of CtiSystem: set ResellerKey to match senders, then Start and Stop
 * receiving calls. A repeated Start or Stop is ignored.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ObriBex
{
    [Guid("36BA00EA-634E-40EF-9A49-853AB0526E27")]
    [ComVisible(true)]
    [Description("電話連携(CTI)を行います。")]
    public interface ICtiSystem
    {
        [Description("リセラーキー。CTIコネクタで利用する場合に指定して下さい。")]
        string ResellerKey { get; set; }

        [Description("電話着信の受信を開始します。")]
        void Start();

        [Description("電話着信の受信を終了します。")]
        void Stop();
    }
}
