/*
 * Carries a message and an optional DbResponseOption, which is null when none is given.
 */
using System;
using WebApiCommon.Db;

namespace UiSupporting.UserControls
{
    public class MessageEventArgs : EventArgs
    {

        public string Message { get; }

        public DbResponseOption ResponseOption { get; }

        public MessageEventArgs(string message, DbResponseOption responseOption = null)
        {
            Message = message;
            ResponseOption = responseOption;
        }

    }
}
