// Stands in for the MahApps.Metro controls that DMX Recorder uses: a plain window, a check box
// toggle and a busy indicator.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }

    /// <summary>
    /// Click is raised when the user flips it, IsCheckedChanged whenever IsChecked changes.
    /// </summary>
    public class ToggleSwitch : CheckBox
    {
        public event EventHandler IsCheckedChanged;

        public object Header
        {
            get { return Content; }
            set { Content = value; }
        }

        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);
            IsCheckedChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnUnchecked(RoutedEventArgs e)
        {
            base.OnUnchecked(e);
            IsCheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ProgressRing : ProgressBar
    {
        public ProgressRing()
        {
            Visibility = Visibility.Hidden;
        }

        public bool IsActive
        {
            get { return IsIndeterminate; }
            set
            {
                IsIndeterminate = value;
                Visibility = value ? Visibility.Visible : Visibility.Hidden;
            }
        }
    }
}
