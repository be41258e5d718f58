/*
 * Wraps one window message in event arguments so that a handler can read it through Msg; the
 * Message struct is held as a copy.
 */
using System;
using System.Windows.Forms;

namespace MSSupport
{
    /// <summary>
    /// Carries one window message.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        private Message msg;

        public MessageEventArgs(Message msg)
        {
            this.msg = msg;
        }

        public Message Msg
        {
            get
            {
                return msg;
            }
        }
    }
}
