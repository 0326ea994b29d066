// Stand-in of MvvmLight's DialogMessage, which the served MvvmLightLibs package lacks: a message
// asking the view to show a message box and hand the result to a callback.
using System;
using System.Windows;

namespace GalaSoft.MvvmLight.Messaging
{
    public class DialogMessage
    {
        public DialogMessage(string content, Action<MessageBoxResult> callback)
        {
            Content = content;
            Callback = callback;
        }

        public string Content { get; private set; }

        public string Caption { get; set; }

        public MessageBoxButton Button { get; set; }

        public MessageBoxImage Icon { get; set; }

        public MessageBoxResult DefaultResult { get; set; }

        public Action<MessageBoxResult> Callback { get; private set; }

        public void ProcessCallback(MessageBoxResult result)
        {
            if (Callback != null)
                Callback(result);
        }
    }
}
