/*
 * COM dispatch event interface. CtiSystem names it as its event source, so COM clients receive
 * PhoneCalled through it.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ObriBex
{
    [Guid("8E742EC7-8EBE-47D5-823A-7E6483C4D1BA")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ICtiEvent
    {
        [Description("電話着信時に呼び出されます。")]
        void PhoneCalled(ICtiSystem sender, ICtiCallInfo info);
    }
}
