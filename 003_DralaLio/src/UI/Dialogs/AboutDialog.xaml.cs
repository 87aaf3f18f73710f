/*
 * Names the program and the version of the running build; OK or Escape closes it.
 */
using System.Reflection;
using System.Windows;

namespace DralaLio.UI.Dialogs
{
    /// <summary>
    /// The About box opened from the Help menu.
    /// </summary>
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();
            VersionText.Text = $"Version {Assembly.GetExecutingAssembly().GetName().Version}";
        }
    }
}
