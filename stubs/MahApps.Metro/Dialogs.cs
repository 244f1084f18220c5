// Stands in for the MahApps.Metro dialogs that DMX Recorder uses: a modal message box over the
// window, shown once the current UI event has returned, as the real dialog is.
using System.Threading.Tasks;
using System.Windows;

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MessageDialogStyle
    {
        AffirmativeAndNegative,
        AffirmativeAndNegativeAndSingleAuxiliary
    }

    public enum MessageDialogResult
    {
        Negative,
        Affirmative,
        FirstAuxiliary
    }

    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; }
        public string NegativeButtonText { get; set; }
        public string FirstAuxiliaryButtonText { get; set; }
        public MessageDialogResult DefaultButtonFocus { get; set; }
    }

    public static class DialogManager
    {
        /// <summary>
        /// OK/Cancel for the two-button style, Yes/No/Cancel for the three-button one.
        /// </summary>
        public static async Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message, MessageDialogStyle style, MetroDialogSettings settings)
        {
            bool withAuxiliary = style == MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary;
            var answer = await window.Dispatcher.InvokeAsync(() => MessageBox.Show(window, message, title,
                withAuxiliary ? MessageBoxButton.YesNoCancel : MessageBoxButton.OKCancel, MessageBoxImage.Question));
            switch (answer)
            {
                case MessageBoxResult.OK:
                case MessageBoxResult.Yes:
                    return MessageDialogResult.Affirmative;
                case MessageBoxResult.Cancel:
                    return withAuxiliary ? MessageDialogResult.FirstAuxiliary : MessageDialogResult.Negative;
                default:
                    return MessageDialogResult.Negative;
            }
        }
    }
}
