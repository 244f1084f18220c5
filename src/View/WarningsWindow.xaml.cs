/*
 * Lists the given warnings under the given title; a plain List gives no change notice, so later
 * additions stay unshown.
 */
using System.Collections.Generic;
using System.Windows;

namespace DMXRecorder.View
{
    public partial class WarningsWindow : Window
    {
        public WarningsWindow(string title, List<string> warnings)
        {
            InitializeComponent();

            Title = title;
            warningsBox.ItemsSource = warnings;
            closeBtn.Click += (sender, e) => Close();
        }
    }
}
