using System.Windows;

/// <summary>
/// There is an issue when using a standard message box to communicate a message
/// from a deployment package (EXE/MSI) with MessageBox when executed in deployment top window. 
/// The messageboxes can be hidden behind top window. To make the messsagebox appear on top the 
/// messagebox needs to be launched from a named window or an empty window
/// </summary>
namespace Talrelor.Deployment.Core
{
    public static class MessageBoxCustom
    {
        /// <summary>
        /// This function should be used when displaying a messqage box from deployment EXE.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static MessageBoxResult Show(string message)
        {
            return Show(message, string.Empty, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        /// <summary>
        /// This function should be used when displaying a messqage box from deployment EXE.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="title"></param>
        /// <returns></returns>
        public static MessageBoxResult Show(string message, string title)
        {
            return Show(message, title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        /// <summary>
        /// This function should be used when displaying a messqage box from deployment EXE.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="title"></param>
        /// <param name="buttons"></param>
        /// <param name="icon"></param>
        /// <returns></returns>
        public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage icon)
        {
            var window = new Window();
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.Topmost = true;
            window.WindowStyle = WindowStyle.None;
            window.ResizeMode = ResizeMode.NoResize;
            window.Width = 1;
            window.Height = 1;
            window.Topmost = true;
            window.Show();
            MessageBoxResult messageBoxResult = MessageBox.Show(window, message, title, buttons, icon);
            window.Close();

            return messageBoxResult;
        }
    }
}
