using CommunityToolkit.Mvvm.ComponentModel;

namespace SpdFlasherGui
{
    /// <summary>
    /// One flash attempt on one serial port, as MainViewModel.ActiveTasks shows it.
    /// </summary>
    public partial class FlashViewModel : ObservableObject
    {
        private readonly object _logLock = new object();

        [ObservableProperty]
        private string _portName = string.Empty;

        [ObservableProperty]
        private string _shortLog = string.Empty;

        [ObservableProperty]
        private bool _isBusy;

        [ObservableProperty]
        private bool _isError;

        [ObservableProperty]
        private bool _isSuccess;

        [ObservableProperty]
        private double _progress;

        [ObservableProperty]
        private int _elapsedSeconds;

        [ObservableProperty]
        private string _log = string.Empty;

        [ObservableProperty]
        private string _imei = string.Empty;

        [ObservableProperty]
        private string _status = string.Empty;

        [ObservableProperty]
        private bool _isExpanded;

        [ObservableProperty]
        private string _attemptId = string.Empty;

        [ObservableProperty]
        private string _firmwareDisplayName = string.Empty;

        [ObservableProperty]
        private string _workflowStage = string.Empty;

        /// <summary>
        /// Called from the flash thread and the UI thread alike, so the append is locked.
        /// </summary>
        public void AppendLogLine(string line)
        {
            lock (_logLock)
            {
                Log += line + "\n";
            }
        }
    }
}
