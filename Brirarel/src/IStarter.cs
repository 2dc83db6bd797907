/*
 * Contract App uses to hand startup to the reflectively created starter.
 */
using System;
using System.Windows;

namespace Brirarel
{
    public interface IStarter
    {
        void Start(Application application, Action staredAction);

        void RunExit(int exitCode, Action finalAction = null);
    }
}
