using System.Windows;

namespace SpdFlasherGui
{
    public partial class UpdateWindow : Window
    {
        public UpdateWindow()
        {
            InitializeComponent();
        }

        public void SetVersions(string current, string latest) => VersionsText.Text = current + " → " + latest;

        public void SetReleaseNotes(string text) => ReleaseNotesText.Text = text;

        public void SetStatus(string text) => StatusText.Text = text;

        /// <summary>
        /// These setters touch WPF controls, so call them on the UI thread. The window does not
        /// redraw until the dispatcher gets a turn.
        /// </summary>
        public void SetProgress(double percent, string label)
        {
            Progress.Value = percent;
            ProgressLabel.Text = label;
        }
    }
}
