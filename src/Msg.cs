/*
 * Shows a modal message dialog through MsgWindow and returns its Result as a MessageBoxResult.
 * Both overloads end in the second one, which looks for an owner when the caller gives none.
 */
using System.Windows;

namespace ImageViewer {
    // Message dialog. If the caller names no window, the dialog is owned by whichever
    // visible window of the application is active.
    internal static class Msg {
        public static MessageBoxResult Show(string text, string caption = null,
            MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None,
            MessageBoxResult def = MessageBoxResult.None) {
            // Passes a null owner so the second overload chooses one.
            return Show(null, text, caption, buttons, image, def);
        }

        public static MessageBoxResult Show(Window owner, string text, string caption = null,
            MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None,
            MessageBoxResult def = MessageBoxResult.None) {
            // Takes the first window in Application.Windows that is both active and visible. If
            // none matches or there is no Application, owner stays null and MsgWindow receives
            // null.
            if (owner == null && Application.Current != null) {
                foreach (Window w in Application.Current.Windows) {
                    if (w.IsActive && w.IsVisible) {
                        owner = w;
                        break;
                    }
                }
            }
            MsgWindow dlg = new MsgWindow(owner, text, caption, buttons, image, def);
            // ShowDialog blocks until the dialog closes, so Result is read only after the user has
            // answered.
            dlg.ShowDialog();
            return dlg.Result;
        }
    }
}
