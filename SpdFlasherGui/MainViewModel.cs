/*
 * Runs the main window of a PAC firmware flasher: it picks a firmware package, fetches and reads
 * it, watches serial ports, and starts one flash worker per newly connected device. Server data
 * comes in through SessionState and FlasherApi. SessionState supplies the firmware list,
 * permissions and checkbox rules, and LoadPermissions and SyncFirmwareList copy these into
 * bindable properties. Picking a firmware arms the model, and LoadPacInfo swaps a download URL for
 * a local cached file. The port scanner then polls every 50 ms and calls RunFlashTask, which
 * disarms after each success or failure. Threads share SelectedPacPath, IsFirmwareArmed,
 * LastFlashStatus, ActiveTasks and the port cooldown map, and Logout cancels the lifecycle token
 * that stops both background loops.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SpdFlasherGui.Core;
using Flashing;

namespace SpdFlasherGui
{
    /// <summary>
    /// One entry of the language picker: a display name, the code used to find the Strings resource
    /// dictionary, and the flow direction applied to the whole UI when it is chosen.
    /// </summary>
    public class LanguageOption
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Inserted into the resource paths tried by SetLanguage and saved as LastLanguage;
        /// LoadSettings matches it with plain string equality, so "he" and "HE" are different
        /// codes.
        /// </summary>
        public string Code { get; set; } = string.Empty;
        public FlowDirection Direction { get; set; }
    }

    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Keys stored in CurrentWorkflowStage. CurrentWorkflowStageLabel maps each one to a
        /// resource string, and any value outside this set shows the Ready label. The success key
        /// is also sent as the stage value in the success flash report.
        /// </summary>
        private const string StageReady = "ready";
        private const string StageWaitingForDevice = "waiting_for_device";
        private const string StageCheckingDevice = "checking_device";
        private const string StageFlashing = "flashing";
        private const string StageSuccess = "success";
        private const string StageError = "error";
        private const string StageWaitingForRetry = "waiting_for_retry";

        // --- UI Controlled by Server ---
        [ObservableProperty]
        private bool _canFlash;

        /// <summary>
        /// The final value comes from LoadPermissions and also requires FlashBtnServerEnabled.
        /// BrowsePac reads it and refuses to open the file dialog when it is false.
        /// </summary>
        [ObservableProperty]
        private bool _canBrowse;

        // --- Profile Popup ---
        [ObservableProperty]
        private bool _isProfilePopupOpen;

        /// <summary>
        /// The Edit fields are scratch copies for the profile popup. They are reseeded each time
        /// the popup opens and copied back into the User properties only after the server accepts
        /// the update.
        /// </summary>
        [ObservableProperty]
        private string _editFullName;

        [ObservableProperty]
        private string _editPhone;

        /// <summary>
        /// Cleared every time the popup opens and passed unchanged to FlasherApi.UpdateProfile.
        /// </summary>
        [ObservableProperty]
        private string _editPassword;

        /// <summary>
        /// Local file chosen by SelectAvatar; empty means no new picture. While it holds a path,
        /// PreviewAvatarSource shows that file in place of the current avatar.
        /// </summary>
        [ObservableProperty]
        private string _editAvatarFilePath;

        /// <summary>
        /// Guards SaveProfile against a second click starting a second update while one is in
        /// progress.
        /// </summary>
        [ObservableProperty]
        private bool _isSavingProfile;

        /// <summary>
        /// Set in LoadPermissions from a case-insensitive match of UserType against "admin". When
        /// true, the flash and browse permission keys are skipped.
        /// </summary>
        [ObservableProperty]
        private bool _isAdmin;

        /// <summary>
        /// Ranges from 0 to 100 during UploadFirmware. It is capped at 99 while bytes are being
        /// sent, set to 100 once the API call returns, and reset to 0 before the result is shown.
        /// </summary>
        [ObservableProperty]
        private double _uploadProgress;

        /// <summary>
        /// The generated setter only raises change notifications when the value differs. If
        /// EditAvatarFilePath is already empty, setting it to "" will not fire its own handler, so
        /// the preview is raised here directly so it falls back to the current avatar.
        /// </summary>
        partial void OnIsProfilePopupOpenChanged(bool value)
        {
            if (value)
            {
                EditFullName = UserFullName;
                EditPhone = UserPhone;
                EditPassword = "";
                EditAvatarFilePath = "";
                OnPropertyChanged(nameof(PreviewAvatarSource));
            }
        }

        /// <summary>
        /// PreviewAvatarSource is a computed property, so it has to be raised whenever the path it
        /// depends on changes.
        /// </summary>
        partial void OnEditAvatarFilePathChanged(string value)
        {
            OnPropertyChanged(nameof(PreviewAvatarSource));
        }

        /// <summary>
        /// Runs after every change of SelectedFirmwareName, whether from the picker, ToggleFirmware
        /// or SyncFirmwareList. An empty value resets all firmware and download state to Ready. A
        /// name that matches a server firmware arms the model, shows the download overlay when the
        /// file URL is remote, and starts LoadPacInfo in the background.
        /// </summary>
        partial void OnSelectedFirmwareNameChanged(string? value)
        {
            // SelectedPacPath still holds the previous firmware's path here. Files queued for
            // deletion after flashing the old selection are therefore removed before the new one
            // takes over.
            if (!string.IsNullOrEmpty(SelectedPacPath))
            {
                FlushPendingFirmwareDeletes();
            }

            // Deselection: header data, the manifest and the download overlay are all cleared.
            // With no path and IsFirmwareArmed false, the port scanner stops starting flashes.
            if (string.IsNullOrEmpty(value))
            {
                IsFirmwareReady = false;
                IsFirmwareArmed = false;
                LastFlashStatus = "Normal";
                IsFirmwareDownloadActive = false;
                IsDownloadProgressIndeterminate = false;
                DownloadProgress = 0;
                DownloadProgressLabel = string.Empty;
                _manifest = null;
                SelectedPacPath = null;
                FwName = Application.Current.TryFindResource("Str_NoPacSelected") as string ?? "No PAC Selected";
                FwVersion = "-";
                FwWhatsNew = string.Empty;
                FwImageUrl = string.Empty;
                FwBootKey = "Vol-";
                SetWorkflowStage(StageReady);
                OnPropertyChanged(nameof(ConnectStatusLabel));
                return;
            }

            // Armed before the lookup, so the stage moves to waiting for a device right away. The
            // scanner still will not flash until SelectedPacPath is a local file.
            IsFirmwareReady = true;
            IsFirmwareArmed = true;
            LastFlashStatus = "Normal";
            SetWorkflowStage(StageWaitingForDevice);
            OnPropertyChanged(nameof(ConnectStatusLabel));

            // The display key is "Name (Version)", so Name "A1" with Version "2.0" gives "A1
            // (2.0)". SyncFirmwareList and FindSelectedFirmwareInfo build the same string, and all
            // three must keep the same format. With duplicate keys the first firmware in the list
            // wins.
            var firmware = SessionState.Firmwares.FirstOrDefault(f => f.Name + " (" + f.Version + ")" == value);
            if (firmware != null)
            {
                FwName = firmware.Name;
                FwVersion = firmware.Version;
                FwWhatsNew = firmware.WhatsNew ?? string.Empty;
                FwImageUrl = firmware.ImageUrl ?? string.Empty;
                FwBootKey = firmware.BootKey ?? "Vol-";
                // Takes the server's FileUrl. While this path starts with http, the scanner and
                // RunFlashTask treat the firmware as still downloading and start no flash.
                // LoadPacInfo replaces it with the cached local path.
                SelectedPacPath = firmware.FileUrl;
                if (!string.IsNullOrWhiteSpace(SelectedPacPath))
                {
                    // Shows the overlay before LoadPacInfo starts, in indeterminate mode, because
                    // the file size is not known until the response headers arrive.
                    if (SelectedPacPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || SelectedPacPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        IsFirmwareDownloadActive = true;
                        IsDownloadProgressIndeterminate = true;
                        DownloadProgress = 0;
                        DownloadProgressLabel = "מתחיל הורדה...";
                    }
                }
                // Fire and forget. LoadPacInfo handles its own errors, and the wrapper swallows
                // anything that still escapes, so nothing goes unobserved.
                _ = LoadPacInfoSafe();
            }
        }

        [RelayCommand]
        private void OpenProfilePopup()
        {
            IsProfilePopupOpen = true;
        }

        [RelayCommand]
        private void CloseProfilePopup()
        {
            IsProfilePopupOpen = false;
        }

        /// <summary>
        /// Only a successful API call updates the shown profile and closes the popup. On failure
        /// the popup stays open with the edits kept and SyncStatus reports the failure. An
        /// exception from UpdateProfile propagates after the finally block clears the busy flag.
        /// </summary>
        [RelayCommand]
        private async Task SaveProfile()
        {
            if (IsSavingProfile) return;
            IsSavingProfile = true;
            try
            {
                bool success = await FlasherApi.UpdateProfile(EditFullName, EditPhone, EditPassword, EditAvatarFilePath);
                if (success)
                {
                    UserFullName = EditFullName;
                    UserPhone = EditPhone;
                    OnPropertyChanged(nameof(UserDisplayName));
                    if (!string.IsNullOrEmpty(EditAvatarFilePath))
                    {
                        // Only set when a new file was picked, so keeping the old avatar never
                        // blanks it. The shown source becomes the local path while UserAvatarUrl
                        // stays unchanged.
                        UserAvatarImageSource = EditAvatarFilePath;
                    }
                    IsProfilePopupOpen = false;
                    SyncStatus = "Profile Updated Successfully";
                }
                else
                {
                    SyncStatus = "Failed to update profile";
                }
            }
            finally
            {
                IsSavingProfile = false;
            }
        }

        /// <summary>
        /// Cancelling the dialog leaves any earlier choice in EditAvatarFilePath as it was.
        /// </summary>
        [RelayCommand]
        private void SelectAvatar()
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Image Files|*.jpg;*.jpeg;*.png;*.gif;*.bmp",
                Title = Application.Current.TryFindResource("Str_SelectImage") as string ?? "Select Profile Picture"
            };
            if (openFileDialog.ShowDialog() == true)
            {
                EditAvatarFilePath = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Holds one entry of AvailableFirmwares, or null when nothing is selected. Its change
        /// handler drives arming, disarming and the firmware download.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsWaitingForDevice))]
        [NotifyPropertyChangedFor(nameof(NoVersionSelected))]
        [NotifyPropertyChangedFor(nameof(ShowInstructions))]
        private string? _selectedFirmwareName;

        /// <summary>
        /// Checks run in priority order. A busy task beats everything, so a previous "Error" status
        /// still shows "Flashing..." while any task runs. Then come checking, retry, the last error
        /// with LastError appended, success, unarmed, and finally the connect prompt. The getter
        /// enumerates ActiveTasks, so it is meant to be read on the UI thread.
        /// </summary>
        public string ConnectStatusLabel
        {
            get
            {
                if (ActiveTasks.Any(t => t.IsBusy)) return Application.Current.TryFindResource("Str_Flashing") as string ?? "Flashing...";
                if (CurrentWorkflowStage == StageCheckingDevice) return Application.Current.TryFindResource("Str_CheckingDevice") as string ?? "Checking device...";
                if (CurrentWorkflowStage == StageWaitingForRetry) return Application.Current.TryFindResource("Str_WaitingForRetry") as string ?? "Waiting for retry...";
                if (LastFlashStatus == "Error") return (Application.Current.TryFindResource("Str_FlashErrorHeader") as string ?? "ERROR! Flash Failed: ") + LastError;
                if (LastFlashStatus == "Success") return Application.Current.TryFindResource("Str_FlashSuccessWaiting") as string ?? "Success! Connect device for another flash";
                if (!IsFirmwareArmed) return Application.Current.TryFindResource("Str_SelectVersionFirst") as string ?? "Select a version first";
                return Application.Current.TryFindResource("Str_ConnectDeviceNow") as string ?? "Connect Device";
            }
        }

        /// <summary>
        /// Resources are looked up on every read, so raising this property after SetLanguage is
        /// enough to show the new language.
        /// </summary>
        public string CurrentWorkflowStageLabel => CurrentWorkflowStage switch
        {
            StageReady => Application.Current.TryFindResource("Str_StageReady") as string ?? "Ready",
            StageWaitingForDevice => Application.Current.TryFindResource("Str_StageWaitingForDevice") as string ?? "Waiting for device",
            StageCheckingDevice => Application.Current.TryFindResource("Str_StageCheckingDevice") as string ?? "Checking device",
            StageFlashing => Application.Current.TryFindResource("Str_StageFlashing") as string ?? "Flashing",
            StageSuccess => Application.Current.TryFindResource("Str_StageSuccess") as string ?? "Success",
            StageError => Application.Current.TryFindResource("Str_StageError") as string ?? "Error",
            StageWaitingForRetry => Application.Current.TryFindResource("Str_StageWaitingForRetry") as string ?? "Waiting for retry",
            _ => Application.Current.TryFindResource("Str_StageReady") as string ?? "Ready",
        };

        // User Profile
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(UserDisplayName))]
        private string _userName = SessionState.CurrentUsername;

        /// <summary>
        /// The profile fields start from whatever SessionState restored at construction.
        /// InitializeAsync overwrites them once the server sync completes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(UserDisplayName))]
        private string _userFullName = SessionState.CurrentFullName;

        [ObservableProperty]
        private string _userPhone = SessionState.CurrentPhone;

        [ObservableProperty]
        private string _userAvatarUrl = SessionState.CurrentAvatarUrl;

        /// <summary>
        /// Can hold either a server URL or, after SaveProfile, a local file path. HasUserAvatar
        /// depends only on it being non-empty.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasUserAvatar))]
        private string _userAvatarImageSource = SessionState.CurrentAvatarUrl;

        [ObservableProperty]
        private string _appLogoUrl = SessionState.AppLogoUrl;

        /// <summary>
        /// Starts with the embedded icon from LoadDefaultIcon. UpdateAppIcon replaces it with the
        /// server's icon if one is configured and loads.
        /// </summary>
        [ObservableProperty]
        private ImageSource? _appIcon = LoadDefaultIcon();

        [ObservableProperty]
        private string _userType = SessionState.CurrentUserType;

        public bool HasUserAvatar => !string.IsNullOrEmpty(UserAvatarImageSource);

        /// <summary>
        /// Takes one of three literal values, "Normal", "Success" or "Error", which are compared as
        /// strings throughout the class. Every computed property that reads it is listed so that
        /// bindings refresh when it changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ConnectStatusLabel))]
        [NotifyPropertyChangedFor(nameof(IsLastFlashError))]
        [NotifyPropertyChangedFor(nameof(IsLastFlashSuccess))]
        [NotifyPropertyChangedFor(nameof(ShowPostFlashAction))]
        [NotifyPropertyChangedFor(nameof(PostFlashActionText))]
        [NotifyPropertyChangedFor(nameof(PostFlashSummaryText))]
        private string _lastFlashStatus = "Normal";

        /// <summary>
        /// Set through SetWorkflowStage, which also raises the stage-dependent properties that
        /// these attributes do not cover.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ConnectStatusLabel))]
        [NotifyPropertyChangedFor(nameof(CurrentWorkflowStageLabel))]
        private string _currentWorkflowStage = StageReady;

        /// <summary>
        /// Appended after the error header in ConnectStatusLabel when LastFlashStatus is "Error".
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ConnectStatusLabel))]
        private string _lastError = "";

        public bool IsLastFlashError => LastFlashStatus == "Error";
        public bool IsLastFlashSuccess => LastFlashStatus == "Success";

        /// <summary>
        /// Shared status-bar text. Sync, upload, download, decrypt and profile steps all write it,
        /// and the last writer wins.
        /// </summary>
        [ObservableProperty]
        private string _syncStatus = Application.Current.TryFindResource("Str_Syncing") as string ?? "Synchronizing...";
        [ObservableProperty]
        private ObservableCollection<string> _availableFirmwares = new();
        [ObservableProperty]
        private string _fwWhatsNew = string.Empty;
        [ObservableProperty]
        private string _fwImageUrl = string.Empty;
        [ObservableProperty]
        private string _downloadProgressLabel = string.Empty;
        [ObservableProperty]
        private bool _isGlobalBusy;
        [ObservableProperty]
        private bool _autoFlashVisible;
        /// <summary>
        /// Each checkbox has a Visible and a ServerEnabled property, and these pairs mirror the
        /// server's checkbox settings. LoadPermissions is the only place that fills them.
        /// </summary>
        [ObservableProperty]
        private bool _autoFlashServerEnabled;
        [ObservableProperty]
        private bool _bypassFdlVisible;
        [ObservableProperty]
        private bool _bypassFdlServerEnabled;
        [ObservableProperty]
        private bool _shouldResetVisible;
        [ObservableProperty]
        private bool _shouldResetServerEnabled;
        [ObservableProperty]
        private bool _keepChargeVisible;
        [ObservableProperty]
        private bool _keepChargeServerEnabled;
        [ObservableProperty]
        private bool _flashBtnVisible;
        [ObservableProperty]
        private bool _flashBtnServerEnabled;
        [ObservableProperty]
        private bool _repartitionVisible;
        [ObservableProperty]
        private bool _repartitionServerEnabled;
        [ObservableProperty]
        private bool _fullLogVisible;
        [ObservableProperty]
        private bool _statusBarVisible;
        /// <summary>
        /// Ranges from 0 to 100. Any value above 0 hides the instructions, the waiting hint and the
        /// status panel. LoadPacInfo sets it to 1 for downloads of unknown size so those panels
        /// stay hidden while bytes arrive.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsWaitingForDevice))]
        [NotifyPropertyChangedFor(nameof(NoVersionSelected))]
        [NotifyPropertyChangedFor(nameof(ShowInstructions))]
        [NotifyPropertyChangedFor(nameof(ShowFirmwareStatusPanel))]
        [NotifyPropertyChangedFor(nameof(ShowPostFlashAction))]
        private double _downloadProgress;
        /// <summary>
        /// True while the download overlay is shown. The scanner and RunFlashTask both refuse to
        /// start a flash while it is set.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsDownloading))]
        [NotifyPropertyChangedFor(nameof(ShowFirmwareStatusPanel))]
        [NotifyPropertyChangedFor(nameof(ShowPostFlashAction))]
        private bool _isFirmwareDownloadActive;
        [ObservableProperty]
        private bool _isDownloadProgressIndeterminate;

        public bool IsDownloading => IsFirmwareDownloadActive;
        /// <summary>
        /// Either a local file path or an http(s) URL that has not been downloaded yet.
        /// SaveSettings persists it as LastPacPath, and the scanner reads it from its background
        /// thread.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsWaitingForDevice))]
        [NotifyPropertyChangedFor(nameof(NoVersionSelected))]
        [NotifyPropertyChangedFor(nameof(ShowInstructions))]
        [NotifyPropertyChangedFor(nameof(ShowFirmwareStatusPanel))]
        private string? _selectedPacPath;
        /// <summary>
        /// Means a firmware has been chosen. IsFirmwareArmed below means the next newly seen port
        /// will be flashed.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowInstructions))]
        [NotifyPropertyChangedFor(nameof(NoVersionSelected))]
        [NotifyPropertyChangedFor(nameof(ShowFirmwareStatusPanel))]
        [NotifyPropertyChangedFor(nameof(ShowPostFlashAction))]
        private bool _isFirmwareReady;
        /// <summary>
        /// Cleared after every success or failure, so each arming allows one round of flashing.
        /// ResumeSelectedFirmware, BrowsePac or a new selection arms it again.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsWaitingForDevice))]
        [NotifyPropertyChangedFor(nameof(ShowInstructions))]
        [NotifyPropertyChangedFor(nameof(ShowFirmwareStatusPanel))]
        [NotifyPropertyChangedFor(nameof(ShowPostFlashAction))]
        private bool _isFirmwareArmed;
        /// <summary>
        /// Worked case: with IsFirmwareReady true, DownloadProgress 0 and no tasks, both panels
        /// show; a single task in ActiveTasks hides them. Collection changes raise nothing by
        /// themselves, which is why the code raises these names after every add and remove.
        /// </summary>
        public bool ShowInstructions => IsFirmwareReady && DownloadProgress <= 0 && ActiveTasks.Count == 0;
        public bool ShowFirmwareStatusPanel => IsFirmwareReady && DownloadProgress <= 0 && ActiveTasks.Count == 0;
        /// <summary>
        /// True only once a flash has finished and disarmed the model with a result. For example,
        /// after a success IsFirmwareArmed is false and the status is "Success", so the button
        /// appears with the "flash another" text.
        /// </summary>
        public bool ShowPostFlashAction => ShowFirmwareStatusPanel && !IsFirmwareArmed && (IsLastFlashSuccess || IsLastFlashError);
        public bool IsWaitingForDevice => IsFirmwareArmed && DownloadProgress <= 0 && ActiveTasks.Count == 0;
        public bool NoVersionSelected => !IsFirmwareReady && DownloadProgress <= 0;

        /// <summary>
        /// Text for the post-flash button; only the Success and Error states have a label.
        /// </summary>
        public string PostFlashActionText => LastFlashStatus switch
        {
            "Success" => Application.Current.TryFindResource("Str_PostFlashMoreButton") as string ?? "צרוב מכשיר נוסף",
            "Error" => Application.Current.TryFindResource("Str_PostFlashRetryButton") as string ?? "נסה שוב",
            _ => string.Empty
        };

        public string PostFlashSummaryText => LastFlashStatus switch
        {
            "Success" => Application.Current.TryFindResource("Str_SuccessMsg") as string ?? string.Empty,
            "Error" => string.Empty,
            _ => string.Empty
        };

        /// <summary>
        /// Inserts FwBootKey into the localized pattern. With the fallback pattern and "Vol-" this
        /// gives "Hold Vol- button".
        /// </summary>
        public string LocalizedHoldBootKey => string.Format(Application.Current.TryFindResource("Str_HoldBootKey") as string ?? "Hold {0} button", FwBootKey);
        /// <summary>
        /// SetProperty returns false when the same option is assigned again, so the dictionary is
        /// reloaded only on a real change to a non-null value.
        /// </summary>
        public LanguageOption? SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                if (SetProperty(ref _selectedLanguage, value) && value != null)
                {
                    SetLanguage(value.Code, value.Direction);
                    OnPropertyChanged(nameof(LocalizedHoldBootKey));
                }
            }
        }
        /// <summary>
        /// Handles the post-flash button. It clears the last result and re-arms the current
        /// firmware. A path that still starts with http means the earlier download did not finish,
        /// so it shows the overlay and starts LoadPacInfo again. A local path is simply re-armed.
        /// </summary>
        [RelayCommand]
        private void ResumeSelectedFirmware()
        {
            if (!IsFirmwareReady || string.IsNullOrWhiteSpace(SelectedPacPath)) return;
            LastFlashStatus = "Normal";
            LastError = string.Empty;
            IsFirmwareArmed = true;
            SetWorkflowStage(StageWaitingForDevice);
            OnPropertyChanged(nameof(ShowFirmwareStatusPanel));
            OnPropertyChanged(nameof(ShowPostFlashAction));
            OnPropertyChanged(nameof(ConnectStatusLabel));
            if (SelectedPacPath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                IsFirmwareDownloadActive = true;
                IsDownloadProgressIndeterminate = true;
                DownloadProgress = 0;
                DownloadProgressLabel = "מתחיל הורדה...";
                _ = LoadPacInfoSafe();
            }
        }        [ObservableProperty]
        private ObservableCollection<LanguageOption> _availableLanguages;
        /// <summary>
        /// Starts right-to-left. SetLanguage changes it only after a dictionary has actually
        /// loaded.
        /// </summary>
        [ObservableProperty]
        private FlowDirection _uiDirection = FlowDirection.RightToLeft;
        /// <summary>
        /// Backing field for SelectedLanguage, whose setter is hand-written because choosing a
        /// language must reload resources.
        /// </summary>
        private LanguageOption _selectedLanguage;
        /// <summary>
        /// One FlashViewModel per port. Additions and removals happen on the UI thread, either
        /// through Dispatcher.Invoke or through commands, because the collection is bound to the
        /// view.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<FlashViewModel> _activeTasks = new ObservableCollection<FlashViewModel>();
        [ObservableProperty]
        private bool _isAutoFlashEnabled = true;
        [ObservableProperty]
        private bool _isBypassFdlEnabled = false;
        /// <summary>
        /// Header read from the current PAC by FirmwareReader; cleared when the firmware is
        /// deselected.
        /// </summary>
        private FirmwarePackage? _manifest;
        /// <summary>
        /// Makes the startup update check run once per view model, even if initialization were
        /// entered again.
        /// </summary>
        private bool _startupUpdateChecked;
        [ObservableProperty]
        private bool _shouldReset = true;
        [ObservableProperty]
        private bool _shouldKeepCharge = true;
        [ObservableProperty]
        private bool _isForceRepartition = false;
        /// <summary>
        /// Cancelled by Logout, which stops both the port scanner and the background sync. It is
        /// never recreated, so these loops stay stopped for this instance.
        /// </summary>
        private CancellationTokenSource _appLifecycleCts = new CancellationTokenSource();
        // Written by the flash workers and the UI thread while the scanner reads it.
        private readonly ConcurrentDictionary<string, DateTime> _portCooldownUntil = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Absolute paths of firmware files marked for deletion after a flash. They are deleted on
        /// the next selection change, on logout, or on exit. Paths compare case-insensitively, so
        /// queuing the same file twice keeps one entry.
        /// </summary>
        private readonly HashSet<string> _pendingFirmwareDeletes = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The order of these calls matters. AvailableLanguages must exist before LoadSettings
        /// resolves the saved language code against it. The first SyncFirmwareList shows the list
        /// restored from the cached session straight away, and InitializeAsync later replaces it
        /// with server data.
        /// </summary>
        public MainViewModel()
        {
            // The exit handler deletes queued firmware files that were never flushed by a
            // selection change or logout; Logout removes it.
            Application.Current.Exit += OnApplicationExit;

            // Load languages
            AvailableLanguages = new ObservableCollection<LanguageOption>
            {
                new LanguageOption { Name = "עברית", Code = "he", Direction = FlowDirection.RightToLeft },
                new LanguageOption { Name = "English", Code = "en", Direction = FlowDirection.LeftToRight },
                new LanguageOption { Name = "יידיש", Code = "yi", Direction = FlowDirection.RightToLeft }
            };

            // Property setters inside LoadSettings fire the SaveSettings handlers partway through
            // loading. LoadSettings reads every value from one snapshot taken first, so those
            // saves do not change what it applies.
            LoadSettings();
            SessionState.RestoreSession();
            LoadPermissions();
            _ = SyncFirmwareList();

            // Async fetch (don't wait)
            _ = InitializeAsync();

            // Both background loops share the lifecycle token, so a single Cancel in Logout ends
            // both.
            StartPortScanner(_appLifecycleCts.Token);
            StartBackgroundSync(_appLifecycleCts.Token);
        }

        private void OnApplicationExit(object sender, ExitEventArgs e) => FlushPendingFirmwareDeletes();

        /// <summary>
        /// Blank and relative paths are ignored, so only an absolute cached file path can be
        /// queued. Any exception simply leaves the path out.
        /// </summary>
        private void QueueFirmwareDelete(string? filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return;

            try
            {
                if (!Path.IsPathRooted(filePath)) return;
                _pendingFirmwareDeletes.Add(filePath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Iterates over a copy because entries are removed from the set inside the loop. The
        /// finally block drops each path whether it was deleted, already gone or failed to delete,
        /// so a locked file is not tried again.
        /// </summary>
        private void FlushPendingFirmwareDeletes()
        {
            foreach (var filePath in _pendingFirmwareDeletes.ToList())
            {
                try
                {
                    if (File.Exists(filePath)) File.Delete(filePath);
                }
                catch
                {
                }
                finally
                {
                    _pendingFirmwareDeletes.Remove(filePath);
                }
            }
        }

        /// <summary>
        /// Central stage setter. Besides the two properties its attributes cover, it raises
        /// IsWaitingForDevice and ShowInstructions so the hints also follow stage changes.
        /// </summary>
        private void SetWorkflowStage(string stage)
        {
            CurrentWorkflowStage = stage;
            OnPropertyChanged(nameof(ConnectStatusLabel));
            OnPropertyChanged(nameof(CurrentWorkflowStageLabel));
            OnPropertyChanged(nameof(IsWaitingForDevice));
            OnPropertyChanged(nameof(ShowInstructions));
        }

        /// <summary>
        /// Format: a 17-digit UTC timestamp down to milliseconds, then the port, then a
        /// 32-character hex GUID, all upper-cased. Port "com5" therefore appears as "COM5" inside
        /// the id, and two attempts in the same millisecond still differ by their GUID.
        /// </summary>
        private string GenerateAttemptId(string portName)
        {
            return $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{portName}-{Guid.NewGuid():N}".ToUpperInvariant();
        }

        /// <summary>
        /// When the checker reports that it is restarting into an update, the app shuts down on the
        /// UI thread. Any failure only shows a status message, and initialization continues.
        /// </summary>
        private async Task CheckForApplicationUpdateAsync()
        {
            if (_startupUpdateChecked) return;
            _startupUpdateChecked = true;

            try
            {
                SyncStatus = Application.Current.TryFindResource("Str_CheckingForUpdates") as string ?? "Checking for updates...";
                bool restarting = await UpdateChecker.CheckForUpdateAsync();
                if (restarting)
                {
                    Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
                }
            }
            catch (Exception ex)
            {
                SyncStatus = (Application.Current.TryFindResource("Str_UpdateCheckFailed") as string ?? "Update check failed") + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Startup sequence: the update check, then a config sync whose result decides whether to
        /// block the account, log out for expired auth, refresh the profile and lists, or show the
        /// error. Even after a failure the fields are re-read from SessionState at the end, so an
        /// offline start still shows the restored session.
        /// </summary>
        private async Task InitializeAsync()
        {
            await CheckForApplicationUpdateAsync();
            try
            {
                SyncStatus = Application.Current.TryFindResource("Str_Connecting") as string ?? "Connecting to server...";
                string error = await SessionState.SyncConfigAsync();
                
                // A blocked account has its stored token, last user and cached config wiped before
                // the process exits, so the next launch cannot restore the session.
                if (error == "ACCOUNT_BLOCKED")
                {
                    // Clear settings
                    UserSettings settings = SettingsStore.LoadSettings();
                    settings.AuthToken = "";
                    settings.LastUser = "";
                    settings.LastConfigJson = "";
                    SettingsStore.SaveSettings(settings);

                    MessageBox.Show(Application.Current.TryFindResource("Str_AccountBlockedMsg") as string ?? "Your account has been blocked. The software will now close.", 
                                    Application.Current.TryFindResource("Str_AccessDenied") as string ?? "Access Denied", 
                                    MessageBoxButton.OK, 
                                    MessageBoxImage.Error);
                    
                    Environment.Exit(0);
                    return;
                }

                // Matches "Unauthorized" or "Token expired" anywhere in the message; the user is
                // told the session expired and then logged out.
                if (IsAuthError(error))
                {
                    HandleSessionExpired();
                    return;
                }

                // A null result means the sync succeeded. Every header and profile binding is
                // refreshed from the new SessionState before the firmware list is rebuilt.
                if (error == null)
                {
                    if (SessionState.Firmwares.Count > 0)
                                SyncStatus = Application.Current.TryFindResource("Str_SyncOk") as string ?? "Server Sync OK";
                    else
                        SyncStatus = (Application.Current.TryFindResource("Str_SyncOk") as string ?? "Server Sync OK") + " (Empty)";

                    OnPropertyChanged(nameof(AppTitle));
                    AppLogoUrl = SessionState.AppLogoUrl;
                    UpdateAppIcon(SessionState.AppIconUrl);
                    UserName = SessionState.CurrentUsername;
                    UserFullName = SessionState.CurrentFullName;
                    UserPhone = SessionState.CurrentPhone;
                    UserAvatarUrl = SessionState.CurrentAvatarUrl;
                    UserAvatarImageSource = SessionState.CurrentAvatarUrl;
                    UserType = SessionState.CurrentUserType;
                    LoadPermissions();
                    await SyncFirmwareList();
                }
                else
                {
                    SyncStatus = (Application.Current.TryFindResource("Str_SyncError") as string ?? "Sync:") + " " + error;
                }
            }
            catch (Exception ex)
            {
                SyncStatus = Application.Current.TryFindResource("Str_Offline") as string ?? "Offline / Error";
            }

            // Runs after both success and failure. Each value is set on the UI thread before the
            // final list sync.
            Application.Current.Dispatcher.Invoke(() =>
            {
                UserName = SessionState.CurrentUsername;
                UserType = SessionState.CurrentUserType;
                UserFullName = SessionState.CurrentFullName;
                UserPhone = SessionState.CurrentPhone;
                UserAvatarImageSource = SessionState.CurrentAvatarUrl;
                LoadPermissions();
            });
            await SyncFirmwareList();
        }

        /// <summary>
        /// Declared async void, so callers cannot await it; any download or decode error is caught
        /// and written to the console. The bytes are decoded on the UI thread, where the AppIcon
        /// binding lives.
        /// </summary>
        private async void UpdateAppIcon(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            try
            {
                using var client = new HttpClient();
                var data = await client.GetByteArrayAsync(url);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    using var stream = new MemoryStream(data);
                    // Chosen by the URL's extension. ".ico" files go through IconBitmapDecoder,
                    // whose first frame becomes the icon, and anything else goes through
                    // BitmapImage.
                    if (url.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                    {
                        var decoder = new IconBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                        AppIcon = decoder.Frames[0];
                    }
                    else
                    {
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.StreamSource = stream;
                        // OnLoad reads the whole image during EndInit, so the using block can
                        // dispose the stream right after.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.EndInit();
                        AppIcon = bitmap;
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine("[ICON LOAD ERROR] " + ex.Message);
            }
        }

        /// <summary>
        /// Applies the saved toggles, the language and the last PAC path when starting up.
        /// </summary>
        private void LoadSettings()
        {
            var settings = SettingsStore.LoadSettings();
            IsAutoFlashEnabled = settings.IsAutoFlash;
            IsBypassFdlEnabled = settings.IsBypassFdl;
            ShouldReset = settings.ShouldReset;
            ShouldKeepCharge = settings.ShouldKeepCharge;
            IsForceRepartition = settings.IsForceRepartition;
            var lang = AvailableLanguages.FirstOrDefault(l => l.Code == settings.LastLanguage);
            if (lang != null) SelectedLanguage = lang;
            // Only a local file that still exists is restored, since a URL never passes
            // File.Exists. The stage is left at Ready and IsFirmwareArmed stays false, so nothing
            // flashes until the user arms a firmware.
            if (File.Exists(settings.LastPacPath))
            {
                SelectedPacPath = settings.LastPacPath;
                _ = LoadPacInfo();
                SetWorkflowStage(StageReady);
            }
        }

        /// <summary>
        /// Load, change and save, so that fields this class does not manage, such as AuthToken, are
        /// kept. With no language selected, "he" is stored.
        /// </summary>
        private void SaveSettings()
        {
            var settings = SettingsStore.LoadSettings();
            settings.LastLanguage = SelectedLanguage?.Code ?? "he";
            settings.IsAutoFlash = IsAutoFlashEnabled;
            settings.IsBypassFdl = IsBypassFdlEnabled;
            settings.ShouldReset = ShouldReset;
            settings.ShouldKeepCharge = ShouldKeepCharge;
            settings.IsForceRepartition = IsForceRepartition;
            settings.LastPacPath = SelectedPacPath ?? "";
            SettingsStore.SaveSettings(settings);
        }

        /// <summary>
        /// Each toggle is written to disk as soon as it changes.
        /// </summary>
        partial void OnIsAutoFlashEnabledChanged(bool value)
        {
            SaveSettings();
        }

        partial void OnIsBypassFdlEnabledChanged(bool value)
        {
            SaveSettings();
        }

        partial void OnShouldResetChanged(bool value)
        {
            SaveSettings();
        }

        partial void OnShouldKeepChargeChanged(bool value)
        {
            SaveSettings();
        }

        partial void OnIsForceRepartitionChanged(bool value)
        {
            SaveSettings();
        }

        /// <summary>
        /// Looks up the server record behind the selected display name. It returns null for a PAC
        /// picked with BrowsePac that matches no server entry, and callers then report firmware id
        /// 0.
        /// </summary>
        private Firmware? FindSelectedFirmwareInfo(string? flashFwName)
        {
            var list = SessionState.Firmwares;
            if (list == null) return null;
            return list.FirstOrDefault(f => (f.Name + " (" + f.Version + ")") == flashFwName);
        }

        /// <summary>
        /// A key the server does not send gives a hidden, disabled checkbox. Each option therefore
        /// has to be listed by the server before the UI shows it.
        /// </summary>
        private static CheckboxSetting ResolveSetting(Dictionary<string, CheckboxSetting> settings, string key)
        {
            if (!settings.ContainsKey(key))
            {
                return new CheckboxSetting { IsVisible = false, IsEnabled = false };
            }
            return settings[key];
        }

        /// <summary>
        /// Builds every permission-driven flag from SessionState. Admins skip the flash and browse
        /// keys. The flash button needs both its server setting and SessionState.CanFlash, and the
        /// final browse right also needs the flash button enabled. For example, an admin whose
        /// flash_btn setting is disabled ends up with CanBrowse false.
        /// </summary>
        private void LoadPermissions()
        {
            var permissions = SessionState.GetPermissions();
            // A null UserType yields null from ToLower, which never equals "admin", so the user is
            // not treated as an admin.
            IsAdmin = UserType?.ToLower() == "admin";
            CanFlash = IsAdmin || (permissions.ContainsKey("flash") && permissions["flash"]);
            CanBrowse = IsAdmin || (permissions.ContainsKey("browse_pac") && permissions["browse_pac"]);

            var s = SessionState.CheckboxSettings;
            var autoFlash = ResolveSetting(s, "auto_flash");
            var bypassFdl = ResolveSetting(s, "bypass_fdl");
            var shouldReset = ResolveSetting(s, "should_reset");
            var keepCharge = ResolveSetting(s, "keep_charge");
            var flashBtn = ResolveSetting(s, "flash_btn");
            var fullLog = ResolveSetting(s, "full_log");
            var statusBar = ResolveSetting(s, "status_bar");
            var repart = ResolveSetting(s, "repartition");

            AutoFlashVisible = autoFlash.IsVisible;
            AutoFlashServerEnabled = autoFlash.IsEnabled;
            BypassFdlVisible = bypassFdl.IsVisible;
            BypassFdlServerEnabled = bypassFdl.IsEnabled;
            ShouldResetVisible = shouldReset.IsVisible;
            ShouldResetServerEnabled = shouldReset.IsEnabled;
            KeepChargeVisible = keepCharge.IsVisible;
            KeepChargeServerEnabled = keepCharge.IsEnabled;

            RepartitionVisible = repart.IsVisible;
            RepartitionServerEnabled = repart.IsEnabled;

            FlashBtnVisible = flashBtn.IsVisible;
            FlashBtnServerEnabled = flashBtn.IsEnabled && SessionState.CanFlash;
            FullLogVisible = fullLog.IsVisible;
            StatusBarVisible = statusBar.IsVisible;

            CanBrowse = (IsAdmin || (permissions.ContainsKey("browse_pac") && permissions["browse_pac"])) && FlashBtnServerEnabled;
        }

        /// <summary>
        /// Runs on the UI thread because it changes the bound collection. The collection is rebuilt
        /// only when the ordered names differ. After a rebuild, the selection captured before Clear
        /// is assigned again if that name is still listed.
        /// </summary>
        private async Task SyncFirmwareList()
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                string oldSelection = SelectedFirmwareName;
                var newList = new List<string>();
                if (SessionState.Firmwares != null)
                {
                    foreach (var fw in SessionState.Firmwares)
                    {
                        newList.Add(fw.Name + " (" + fw.Version + ")");
                    }
                }

                if (!AvailableFirmwares.SequenceEqual(newList))
                {
                    AvailableFirmwares.Clear();
                    foreach (var item in newList) AvailableFirmwares.Add(item);
                    if (!string.IsNullOrEmpty(oldSelection) && AvailableFirmwares.Contains(oldSelection))
                    {
                        SelectedFirmwareName = oldSelection;
                    }
                }

                // Raised even when nothing changed, so bindings re-read the collection after each
                // sync.
                OnPropertyChanged(nameof(AvailableFirmwares));
            });
        }

        /// <summary>
        /// Wraps LoadPacInfo for fire-and-forget calls so an escaping exception cannot go
        /// unobserved.
        /// </summary>
        private async Task LoadPacInfoSafe()
        {
            try { await LoadPacInfo(); }
            catch (Exception ex)
            {
                // silently handle safe info load errors
            }
        }

        /// <summary>
        /// Tries three URI forms in order and keeps the first dictionary that loads with at least
        /// one entry; a Source-based dictionary is the last resort. Failing attempts are ignored.
        /// If nothing loads, the current language and direction stay as they are.
        /// </summary>
        private void SetLanguage(string lang, FlowDirection dir)
        {
            try
            {
                ResourceDictionary newDict = null;
                string[] uris = new[] {
                    "/Resources/Strings." + lang + ".xaml",
                    "/SpdFlasherGui;component/Resources/Strings." + lang + ".xaml",
                    "pack://application:,,,/Resources/Strings." + lang + ".xaml"
                };
                foreach (string uriString in uris)
                {
                    try
                    {
                        var uri = new Uri(uriString, UriKind.RelativeOrAbsolute);
                        var loaded = (ResourceDictionary)Application.LoadComponent(uri);
                        if (loaded != null && loaded.Count > 0)
                        {
                            newDict = loaded;
                            break;
                        }
                    }
                    catch { }
                }
                if (newDict == null)
                {
                    try
                    {
                        newDict = new ResourceDictionary { Source = new Uri("Resources/Strings." + lang + ".xaml", UriKind.Relative) };
                    }
                    catch { }
                }
                if (newDict == null || newDict.Count == 0) return;
                var mergedDictionaries = Application.Current.Resources.MergedDictionaries;
                // Walks backwards so that RemoveAt never shifts an index that has not been checked
                // yet. Every merged dictionary whose source contains "strings." in any case is
                // removed before the new one is added.
                for (int i = mergedDictionaries.Count - 1; i >= 0; i--)
                {
                    var item = mergedDictionaries[i];
                    if (item.Source != null && item.Source.OriginalString.ToLower().Contains("strings."))
                    {
                        mergedDictionaries.RemoveAt(i);
                    }
                }
                // The properties raised below read resources inside their getters, so they need
                // raising to show the new language.
                mergedDictionaries.Add(newDict);
                UiDirection = dir;
                OnPropertyChanged(nameof(AppTitle));
                OnPropertyChanged(nameof(ConnectStatusLabel));
                OnPropertyChanged(nameof(SyncStatus));
                OnPropertyChanged(nameof(NoVersionSelected));
                OnPropertyChanged(nameof(LocalizedHoldBootKey));
                OnPropertyChanged(nameof(FwName));
                OnPropertyChanged(nameof(ShowFirmwareStatusPanel));
                OnPropertyChanged(nameof(ShowPostFlashAction));
                OnPropertyChanged(nameof(PostFlashActionText));
                OnPropertyChanged(nameof(PostFlashSummaryText));
            }
            catch (Exception ex)
            {
                // silently handle resource merge error
            }
        }

        /// <summary>
        /// Uploads the selected PAC after a Yes/No confirmation. The progress reporter is created
        /// on the UI thread, so its callbacks run there. On success the config is synced again so
        /// the new firmware shows up in the list.
        /// </summary>
        [RelayCommand]
        private async Task UploadFirmware()
        {
            if (string.IsNullOrEmpty(SelectedPacPath))
            {
                MessageBox.Show(Application.Current.TryFindResource("Str_SelectPacMsg") as string ?? "Select PAC", Application.Current.TryFindResource("Str_NoFile") as string ?? "No File", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // FwName is passed as {0} and FwVersion as {1}, for resource strings whose pattern
            // uses it.
            var result = MessageBox.Show(string.Format(Application.Current.TryFindResource("Str_UploadConfirm") as string ?? "Upload {0}?", FwName, FwVersion), Application.Current.TryFindResource("Str_UploadToServer") as string ?? "Upload", MessageBoxButton.YesNo);
            if (result != MessageBoxResult.Yes) return;

            IsGlobalBusy = true;
            try
            {
                UploadProgress = 0;
                SyncStatus = Application.Current.TryFindResource("Str_PreparingEncryption") as string ?? "Preparing encryption...";
                await Task.Delay(200);

                UploadProgress = 0;
                SyncStatus = Application.Current.TryFindResource("Str_EncryptingFw") as string ?? "Encrypting firmware...";
                await Task.Delay(100);

                UploadProgress = 0;
                SyncStatus = Application.Current.TryFindResource("Str_UploadingFw") as string ?? "Uploading...";
                var uploadingText = SyncStatus;
                var progressReporter = new Progress<(long sent, long total)>(p =>
                {
                    if (p.total > 0)
                    {
                        // Example: 50 MB sent of 200 MB gives 25, and the status reads "... 50/200
                        // MB". The cap keeps the bar below 100 until the API call has returned.
                        UploadProgress = Math.Min(99, p.sent * 100.0 / p.total);
                        SyncStatus = $"{uploadingText} {p.sent / (1024.0 * 1024.0):F0}/{p.total / (1024.0 * 1024.0):F0} MB";
                    }
                });

                bool success = await FlasherApi.UploadFirmware(SelectedPacPath, FwName, "Auto", FwVersion, progressReporter);
                UploadProgress = 100;

                SyncStatus = Application.Current.TryFindResource("Str_SyncingFwList") as string ?? "Syncing...";
                await Task.Delay(200);
                UploadProgress = 100;

                await Task.Delay(300);
                UploadProgress = 0;

                if (success)
                {
                    SyncStatus = Application.Current.TryFindResource("Str_UploadSuccess") as string ?? "Uploaded!";
                    MessageBox.Show(Application.Current.TryFindResource("Str_UploadSuccessMsg") as string ?? "Success", Application.Current.TryFindResource("Str_UploadSuccess") as string ?? "Success");
                    await SessionState.SyncConfigAsync();
                    await SyncFirmwareList();
                }
                else
                {
                    SyncStatus = Application.Current.TryFindResource("Str_UploadFail") as string ?? "Upload Failed";
                    MessageBox.Show(Application.Current.TryFindResource("Str_UploadFailDetail") as string ?? "Fail", Application.Current.TryFindResource("Str_UploadError") as string ?? "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                UploadProgress = 0;
                SyncStatus = Application.Current.TryFindResource("Str_UploadFail") as string ?? "Upload Error";
                MessageBox.Show((Application.Current.TryFindResource("Str_ErrorPrefix") as string ?? "Error:") + " " + ex.Message, Application.Current.TryFindResource("Str_UploadError") as string ?? "Upload Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Clears the download indicators only when no firmware download is running, so an
                // upload ending during a download leaves the overlay alone.
                if (!IsFirmwareDownloadActive)
                {
                    IsDownloadProgressIndeterminate = false;
                    if (DownloadProgress <= 0)
                        DownloadProgressLabel = string.Empty;
                }
                IsGlobalBusy = false;
            }
        }

        /// <summary>
        /// Clicking the selected entry again deselects it, and the selection handler then disarms
        /// the model.
        /// </summary>
        [RelayCommand]
        private void ToggleFirmware(string value)
        {
            if (SelectedFirmwareName == value)
            {
                SelectedFirmwareName = null;
            }
            else
            {
                SelectedFirmwareName = value;
            }
        }

        /// <summary>
        /// After removing the last task, the stage falls back to waiting for a device if still
        /// armed, otherwise to Ready.
        /// </summary>
        [RelayCommand]
        private void DismissTask(FlashViewModel task)
        {
            if (task != null && ActiveTasks.Contains(task))
            {
                ActiveTasks.Remove(task);
                if (!ActiveTasks.Any())
                {
                    SetWorkflowStage(IsFirmwareArmed ? StageWaitingForDevice : StageReady);
                }
                OnPropertyChanged(nameof(IsWaitingForDevice));
                OnPropertyChanged(nameof(ConnectStatusLabel));
                OnPropertyChanged(nameof(ShowFirmwareStatusPanel));
                OnPropertyChanged(nameof(ShowPostFlashAction));
            }
        }

        /// <summary>
        /// Order matters. Queued deletes are flushed first, which makes the exit handler redundant,
        /// so it is unhooked. The loops are stopped and the session cleared. The login window is
        /// shown before the main window closes, under OnExplicitShutdown, so that closing the main
        /// window does not end the application; the old shutdown mode is restored afterwards.
        /// </summary>
        [RelayCommand]
        private void Logout()
        {
            FlushPendingFirmwareDeletes();
            Application.Current.Exit -= OnApplicationExit;
            _appLifecycleCts.Cancel();
            SessionState.ClearSession();
            var loginWin = new LoginWindow();
            var oldShutdownMode = Application.Current.ShutdownMode;
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            loginWin.Show();
            var oldMainWindow = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
            if (oldMainWindow != null) oldMainWindow.Close();
            Application.Current.MainWindow = loginWin;
            Application.Current.ShutdownMode = oldShutdownMode;
        }

        /// <summary>
        /// Case-insensitive substring match on the error text; null or empty is never treated as an
        /// auth error.
        /// </summary>
        private static bool IsAuthError(string? error)
        {
            if (string.IsNullOrEmpty(error)) return false;
            return error.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   error.IndexOf("Token expired", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void HandleSessionExpired()
        {
            MessageBox.Show(
                Application.Current.TryFindResource("Str_SessionExpiredMsg") as string ?? "Your session has expired. Please log in again.",
                Application.Current.TryFindResource("Str_SessionExpired") as string ?? "Session Expired",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Logout();
        }

        /// <summary>
        /// Manual sync. A blocked account logs out before the message box appears. Auth errors lead
        /// to the session-expired flow. Other errors are shown in both the status bar and a dialog.
        /// </summary>
        [RelayCommand]
        private async Task RefreshConfig()
        {
            SyncStatus = Application.Current.TryFindResource("Str_Syncing") as string ?? "Syncing with server...";
            try
            {
                var error = await SessionState.SyncConfigAsync();
                if (error != null)
                {
                    if (error == "ACCOUNT_BLOCKED")
                    {
                        Logout();
                        MessageBox.Show(Application.Current.TryFindResource("Str_AccountBlockedMsg") as string ?? "Your account has been blocked.", Application.Current.TryFindResource("Str_AccessDenied") as string ?? "Access Denied", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    if (IsAuthError(error))
                    {
                        HandleSessionExpired();
                        return;
                    }
                    SyncStatus = "Sync Error: " + error;
                    MessageBox.Show((Application.Current.TryFindResource("Str_SyncError") as string ?? "Sync Error:") + "\n" + error, Application.Current.TryFindResource("Str_ConnectionError") as string ?? "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    // Permissions come first so the list and the flags reflect the same config.
                    LoadPermissions();
                    await SyncFirmwareList();
                    if (AvailableFirmwares.Count > 0)
                    {
                        SyncStatus = $"{Application.Current.TryFindResource("Str_SyncOk") ?? "Connected"}. {AvailableFirmwares.Count} firmwares available.";
                    }
                    else
                    {
                        SyncStatus = Application.Current.TryFindResource("Str_SyncOk") as string ?? "Connected";
                    }
                }
            }
            catch (Exception ex)
            {
                SyncStatus = Application.Current.TryFindResource("Str_ConnectionError") as string ?? "Connection Failed";
                MessageBox.Show($"{Application.Current.TryFindResource("Str_ConnectionError") ?? "Connection Error"}:\n{ex.Message}", Application.Current.TryFindResource("Str_ConnectionError") as string ?? "Error");
            }
        }

        /// <summary>
        /// Falls back to the login name when no full name is set.
        /// </summary>
        public string UserDisplayName => !string.IsNullOrEmpty(UserFullName) ? UserFullName : UserName;
        public string AppTitle => SessionState.AppCustomTitle ?? "SPD Flasher";
        public string AppVersionDisplay => "v" + FlasherApi.GetAppVersion();

        /// <summary>
        /// Loads the embedded icon once. Freeze makes it read-only so it can be shared across
        /// threads, and any failure leaves the icon null.
        /// </summary>
        private static ImageSource? LoadDefaultIcon()
        {
            try
            {
                var uri = new Uri("pack://application:,,,/Resources/app_icon.ico", UriKind.Absolute);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = uri;
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Shows the newly picked file if there is one, otherwise the current avatar.
        /// </summary>
        public string PreviewAvatarSource => !string.IsNullOrEmpty(EditAvatarFilePath) ? EditAvatarFilePath : UserAvatarImageSource;

        /// <summary>
        /// Lets permitted users flash a local PAC. The chosen file arms the model at once.
        /// SelectedFirmwareName is left as it was, so flash reports still use whatever name that
        /// property holds.
        /// </summary>
        [RelayCommand]
        private void BrowsePac()
        {
            if (!CanBrowse)
            {
                MessageBox.Show(Application.Current.TryFindResource("Str_NoBrowsePermission") as string ?? "No Permission", Application.Current.TryFindResource("Str_AccessDenied") as string ?? "Denied", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var openFileDialog = new OpenFileDialog
            {
                Filter = "SPD PAC Files (*.pac)|*.pac|All files (*.*)|*.*",
                Title = "Select Spreadtrum PAC Firmware"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                SelectedPacPath = openFileDialog.FileName;
                IsFirmwareReady = true;
                IsFirmwareArmed = true;
                LastFlashStatus = "Normal";
                SetWorkflowStage(StageWaitingForDevice);
                _ = LoadPacInfoSafe();
            }
        }

        [ObservableProperty]
        private string _fwName = Application.Current.TryFindResource("Str_NoPacSelected") as string ?? "No PAC Selected";

        [ObservableProperty]
        private string _fwVersion = "-";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(LocalizedHoldBootKey))]
        private string _fwBootKey = "Vol-";

        /// <summary>
        /// Resolves SelectedPacPath to a local file and reads its header. A URL is mapped to a
        /// cache file under Documents\SpdFlasher\Firmwares and downloaded only if that file does
        /// not exist. An encrypted file is decrypted into memory, and FwName and FwVersion come
        /// from the header. At the end SelectedPacPath points at the local file, which is what lets
        /// the scanner start flashing. IsGlobalBusy is held for the whole run.
        /// </summary>
        private async Task LoadPacInfo()
        {
            IsGlobalBusy = true;
            try
            {
                if (string.IsNullOrEmpty(SelectedPacPath)) return;

                string localPath = SelectedPacPath;
                if (SelectedPacPath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                        string cacheDir = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                            "SpdFlasher",
                            "Firmwares");
                        if (!Directory.Exists(cacheDir))
                            Directory.CreateDirectory(cacheDir);

                        // The cache file name comes from the URL path. For example, a path ending
                        // "/files/My%20Fw.pac" gives "My Fw.pac".
                        Uri uri = new Uri(SelectedPacPath);
                        string fileName = Uri.UnescapeDataString(Path.GetFileName(uri.LocalPath));
                        // Script endpoints take their name from the id query value, so
                        // "get.php?id=42" becomes "firmware_42.pac.enc". A missing or blank id
                        // gives "firmware_download.pac.enc".
                        if (fileName.EndsWith(".php", StringComparison.OrdinalIgnoreCase))
                        {
                            string fwId = "";
                            string query = uri.Query?.TrimStart('?') ?? "";
                            foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
                            {
                                string[] kv = pair.Split('=', 2);
                                if (kv.Length == 2 && kv[0].Equals("id", StringComparison.OrdinalIgnoreCase))
                                {
                                    fwId = Uri.UnescapeDataString(kv[1]);
                                    break;
                                }
                            }
                            fileName = !string.IsNullOrWhiteSpace(fwId) ? $"firmware_{fwId}.pac.enc" : "firmware_download.pac.enc";
                        }

                        // Makes the name usable on disk. An id of "a/b" becomes
                        // "firmware_a_b.pac.enc".
                        foreach (char invalidChar in Path.GetInvalidFileNameChars())
                        {
                            fileName = fileName.Replace(invalidChar, '_');
                        }

                        fileName = string.IsNullOrWhiteSpace(fileName)
                            ? "firmware_download.pac.enc"
                            : fileName;
                        localPath = Path.Combine(cacheDir, fileName);

                    // An existing file is reused as it is. Downloads are written to a .part file
                    // and only moved to this name once complete, so only whole downloads end up
                    // here.
                    if (!File.Exists(localPath))
                    {
                        // Progress<T> captures the calling thread's synchronization context, so
                        // these callbacks update the bound properties there, not on the thread
                        // doing the download.
                        var progress = new Progress<double>(pct => {
                            DownloadProgress = pct;
                            if (!IsDownloadProgressIndeterminate)
                            {
                                DownloadProgressLabel = $"{Math.Round(pct):0}%";
                            }
                        });
                        var progressStatus = new Progress<string>(s => SyncStatus = s);

                        IsFirmwareDownloadActive = true;
                        IsDownloadProgressIndeterminate = true;
                        DownloadProgress = 0;
                        DownloadProgressLabel = "מתחיל הורדה...";
                        ((IProgress<string>)progressStatus).Report("מוריד קושחה...");

                        using (var httpClient = new HttpClient())
                        {
                            httpClient.Timeout = TimeSpan.FromMinutes(10);

                            // The API token, when present, is sent as a Bearer header so protected
                            // download endpoints accept the request.
                            if (!string.IsNullOrEmpty(FlasherApi.Token))
                            {
                                httpClient.DefaultRequestHeaders.Authorization =
                                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", FlasherApi.Token);
                            }

                            // ResponseHeadersRead returns as soon as the headers arrive, so the
                            // body is streamed to disk and not buffered in memory.
                            using (HttpResponseMessage response = await httpClient.GetAsync(SelectedPacPath, HttpCompletionOption.ResponseHeadersRead))
                            {
                                response.EnsureSuccessStatusCode();
                                // The size comes from Content-Length, or from an X-File-Size
                                // header when that is missing or zero. For example, X-File-Size
                                // "1048576" gives 1048576. Without a positive size the bar stays
                                // indeterminate.
                                long totalBytes = response.Content.Headers.ContentLength ?? -1;
                                if (totalBytes <= 0 && response.Headers.TryGetValues("X-File-Size", out var sizeValues))
                                {
                                    string? rawSize = sizeValues.FirstOrDefault();
                                    if (!string.IsNullOrWhiteSpace(rawSize) && long.TryParse(rawSize, out long parsedSize) && parsedSize > 0)
                                    {
                                        totalBytes = parsedSize;
                                    }
                                }

                                if (totalBytes > 0)
                                {
                                    IsDownloadProgressIndeterminate = false;
                                    DownloadProgress = 0;
                                    DownloadProgressLabel = "0%";
                                }
                                else
                                {
                                    // A value of 1 keeps DownloadProgress above zero, which hides
                                    // the instruction panels while bytes arrive without a known
                                    // total.
                                    IsDownloadProgressIndeterminate = true;
                                    DownloadProgress = 1;
                                    DownloadProgressLabel = "מוריד...";
                                }

                                // The data goes to "<name>.part" first. Any failure deletes that
                                // file and rethrows to the outer catch, so a half-written file
                                // never takes the cache name.
                                string tempPath = localPath + ".part";
                                byte[] buffer = new byte[65536];
                                long downloaded = 0;
                                int lastReportedPercent = -1;

                                try
                                {
                                    using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                                    using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                                    {
                                        int read;
                                        while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                        {
                                            await fileStream.WriteAsync(buffer, 0, read);
                                            downloaded += read;

                                            if (totalBytes > 0)
                                            {
                                                // Computed in long arithmetic: 3,276,800 of
                                                // 10,000,000 bytes gives 32. A report is sent only
                                                // when the whole percent changes, so the UI gets at
                                                // most about 101 updates.
                                                int percent = (int)((downloaded * 100L) / totalBytes);
                                                if (percent > 100) percent = 100;
                                                if (percent != lastReportedPercent)
                                                {
                                                    lastReportedPercent = percent;
                                                    ((IProgress<double>)progress).Report(percent);
                                                }
                                            }
                                        }
                                    }

                                    // With a known size, a stream that ends early raises an error
                                    // and does not get moved into the cache.
                                    if (totalBytes > 0 && downloaded != totalBytes)
                                    {
                                        throw new IOException($"Incomplete download: {downloaded}/{totalBytes} bytes");
                                    }

                                    // Overwrites any file at the target, then makes the finished
                                    // download visible under its cache name.
                                    File.Move(tempPath, localPath, true);
                                }
                                catch
                                {
                                    try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                                    throw;
                                }

                                if (totalBytes > 0)
                                {
                                    ((IProgress<double>)progress).Report(100);
                                    DownloadProgressLabel = "100%";
                                }
                                else
                                {
                                    DownloadProgressLabel = "הורדה הושלמה";
                                }

                                AppendFirmwareDownloadLog($"Complete file={fileName} downloadedBytes={downloaded} totalBytes={totalBytes} lastPercent={lastReportedPercent}");

                                ((IProgress<string>)progressStatus).Report("הקושחה ירדה בהצלחה");
                                // Leaves the completion message on screen briefly before the
                                // header is read.
                                await Task.Delay(700);
                            }
                        }
                    }
                    else
                    {
                        // File already cached on disk — skip showing loading screen entirely
                        IsFirmwareDownloadActive = false;
                        // A cache hit shows no overlay, and SelectedPacPath switches to the local
                        // file right away.
                        IsDownloadProgressIndeterminate = false;
                        DownloadProgress = 0;
                        DownloadProgressLabel = string.Empty;
                        SyncStatus = "Using cached: " + fileName;
                        SyncStatus = "משתמש בקובץ קיים: " + fileName;
                        SelectedPacPath = localPath;
                    }
                }

                // Nothing to read when no local file exists, for example when a browsed file was
                // deleted.
                if (!File.Exists(localPath)) return;

                // An encrypted package is decrypted whole on the thread pool and its header is
                // read from the in-memory bytes. The decrypted data is never written to disk.
                if (PackageEncryption.IsEncryptedFile(localPath))
                {
                    SyncStatus = "Decrypting firmware in memory...";
                    SyncStatus = "מפענח קושחה בזיכרון...";
                    byte[] decryptedMemory = await System.Threading.Tasks.Task.Run(() => PackageEncryption.DecryptFile(localPath));
                    using (var ms = new MemoryStream(decryptedMemory))
                    using (var reader = new BinaryReader(ms))
                    {
                        _manifest = FirmwareReader.ReadHeader(reader);
                        FwName = _manifest.FwName;
                        FwVersion = _manifest.FwVersion;
                        SyncStatus = "פוענח בזיכרון: " + FwName;
                    }
                }
                else
                {
                    using (var fs = new FileStream(localPath, FileMode.Open, FileAccess.Read))
                    using (var reader = new BinaryReader(fs))
                    {
                        _manifest = FirmwareReader.ReadHeader(reader);
                        FwName = _manifest.FwName;
                        FwVersion = _manifest.FwVersion;
                    }
                }

                // Replacing the URL with the local path is what unblocks the scanner and
                // RunFlashTask. It does not re-run the selection handler, because that handler
                // watches SelectedFirmwareName.
                if (SelectedPacPath != localPath) SelectedPacPath = localPath;

                // Keeps the finished overlay visible for half a second before hiding it.
                if (IsFirmwareDownloadActive)
                {
                    await Task.Delay(500);
                    IsFirmwareDownloadActive = false;
                    IsDownloadProgressIndeterminate = false;
                    DownloadProgress = 0;
                    DownloadProgressLabel = string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged. When the source is a URL, the model is also disarmed
                // and moved to the error stage with the download-failure text, so the post-flash
                // action can retry through ResumeSelectedFirmware. Errors with local files only
                // show the dialog and the error name.
                AppendFirmwareDownloadLog("Error source=" + SelectedPacPath + " message=" + ex.Message);
                IsFirmwareDownloadActive = false;
                IsDownloadProgressIndeterminate = false;
                DownloadProgress = 0;
                if (SelectedPacPath?.StartsWith("http", StringComparison.OrdinalIgnoreCase) ?? false)
                {
                    IsFirmwareArmed = false;
                    LastError = Application.Current.TryFindResource("Str_FwDownloadFailed") as string ?? "Firmware download failed";
                    LastFlashStatus = "Error";
                    SetWorkflowStage(StageError);
                    OnPropertyChanged(nameof(ConnectStatusLabel));
                }
                MessageBox.Show((Application.Current.TryFindResource("Str_ErrorLoadingPac") as string ?? "Error loading firmware file") + ": " + ex.Message, Application.Current.TryFindResource("Str_ConnectionError") as string ?? "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                DownloadProgressLabel = string.Empty;
                FwName = Application.Current.TryFindResource("Str_ErrorLoadingPac") as string ?? "Error loading firmware file";
                SyncStatus = Application.Current.TryFindResource("Str_ErrorLoadingPac") as string ?? "Error loading firmware file";
            }
            finally
            {
                // Any indeterminate state left over is cleared when the overlay is not active.
                if (!IsFirmwareDownloadActive)
                {
                    IsDownloadProgressIndeterminate = false;
                    if (DownloadProgress <= 0)
                        DownloadProgressLabel = string.Empty;
                }
                IsGlobalBusy = false;
            }
        }

        /// <summary>
        /// Appends one timestamped line per call to Documents\SpdFlasher\firmware_download.log,
        /// creating the folder when needed. Any I/O failure is ignored, so logging can never break
        /// a download.
        /// </summary>
        private void AppendFirmwareDownloadLog(string message)
        {
            try
            {
                string logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "SpdFlasher");
                Directory.CreateDirectory(logDir);
                File.AppendAllText(
                    Path.Combine(logDir, "firmware_download.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Background loop that polls every 50 ms until the lifecycle token is cancelled. It reads
        /// view-model flags directly and does all collection and stage work through
        /// Dispatcher.Invoke. A port counts as new when it is absent from the previous snapshot,
        /// and only new ports or expired cooldowns start a flash.
        /// </summary>
        private void StartPortScanner(CancellationToken token)
        {
            Task.Run(async () =>
            {
                var previousPorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(50, token); // Hyper-speed USB polling (50ms)
                    }
                    catch { break; }
                    if (token.IsCancellationRequested) return;

                    // No path at all, an active download, or a path that is still a URL all count
                    // as not ready to flash.
                    bool isDownloading = string.IsNullOrEmpty(SelectedPacPath) || IsFirmwareDownloadActive || SelectedPacPath.StartsWith("http", StringComparison.OrdinalIgnoreCase);

                    // When disarmed or not ready, finished tasks are cleared and the pass ends
                    // before the snapshot is updated. A device plugged in during that time is
                    // therefore still missing from previousPorts, and it counts as new on the
                    // first armed pass.
                    if (!IsFirmwareArmed || isDownloading)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (ActiveTasks.Any(t => !t.IsBusy))
                            {
                                foreach (var idleTask in ActiveTasks.Where(t => !t.IsBusy).ToList())
                                {
                                    ActiveTasks.Remove(idleTask);
                                }
                            }
                        });
                        continue;
                    }
                    // The stage is reset to waiting only when no task is busy and the last status
                    // is "Normal", so the success and error stages stay until the model is
                    // re-armed.
                    if (!Application.Current.Dispatcher.Invoke(() => ActiveTasks.Any(t => t.IsBusy)) && LastFlashStatus == "Normal")
                    {
                        Application.Current.Dispatcher.Invoke(() => SetWorkflowStage(StageWaitingForDevice));
                    }

                    var currentPorts = System.IO.Ports.SerialPort.GetPortNames();
                    var currentPortSet = new HashSet<string>(currentPorts, StringComparer.OrdinalIgnoreCase);
                    var newPorts = currentPorts.Where(port => !previousPorts.Contains(port)).ToHashSet(StringComparer.OrdinalIgnoreCase);

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Cooldowns for ports that have disappeared are dropped, and idle tasks
                        // whose port is gone are removed from the view.
                        foreach (var staleCooldown in _portCooldownUntil
                            .Where(kvp => !currentPortSet.Contains(kvp.Key))
                            .Select(kvp => kvp.Key)
                            .ToList())
                        {
                            _portCooldownUntil.TryRemove(staleCooldown, out _);
                        }

                        foreach (var activeTask in ActiveTasks.Where(t => !currentPorts.Contains(t.PortName) && !t.IsBusy).ToList())
                        {
                            ActiveTasks.Remove(activeTask);
                        }
                    });

                    // For each port: skip it while in cooldown. With no task and a new port,
                    // create a visible task and flash. With no task, a port that was already
                    // present and an expired cooldown, start one hidden retry. With an idle task
                    // whose port came back, flash again using that task.
                    foreach (var port in currentPorts)
                    {
                        if (!string.IsNullOrEmpty(SelectedPacPath))
                        {
                            bool hasCooldown = _portCooldownUntil.TryGetValue(port, out var cooldownUntil);
                            // Each finished attempt sets a 500 ms cooldown, so a device that
                            // re-enumerates right after a flash is not picked up at once.
                            if (hasCooldown && DateTime.UtcNow < cooldownUntil) continue;

                            var existing = Application.Current.Dispatcher.Invoke(() => ActiveTasks.FirstOrDefault(t => t.PortName == port));
                            if (existing == null)
                            {
                                if (newPorts.Contains(port))
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        var newTask = new FlashViewModel { PortName = port };
                                        newTask.ShortLog = Application.Current.TryFindResource("Str_Waiting") as string ?? "Waiting...";
                                        ActiveTasks.Add(newTask);
                                        OnPropertyChanged(nameof(IsWaitingForDevice));
                                        OnPropertyChanged(nameof(ShowFirmwareStatusPanel));
                                        OnPropertyChanged(nameof(ShowPostFlashAction));
                                        OnPropertyChanged(nameof(ConnectStatusLabel));
                                        RunFlashTask(newTask, true);
                                    });
                                }
                                else if (hasCooldown)
                                {
                                    // The entry is removed before retrying, so a port that stays
                                    // connected gets one hidden attempt per cooldown. The task
                                    // joins ActiveTasks only once it reports progress.
                                    _portCooldownUntil.TryRemove(port, out _);
                                    var retryTask = new FlashViewModel { PortName = port };
                                    retryTask.ShortLog = Application.Current.TryFindResource("Str_Waiting") as string ?? "Waiting...";
                                    RunFlashTask(retryTask, false);
                                }
                            }
                            else if (newPorts.Contains(port) && !existing.IsBusy)
                            {
                                RunFlashTask(existing, true);
                            }
                        }
                    }

                    // Stored as the snapshot for the next pass's new-port comparison.
                    previousPorts = currentPortSet;
                }
            }, token);
        }

        /// <summary>
        /// Starts one flash on the task's port. SelectedPacPath and SelectedFirmwareName are
        /// captured at the start, so changing the selection later does not affect a flash already
        /// running. It may be called on the UI thread or on the scanner thread, and all collection
        /// and stage work goes through the dispatcher.
        /// </summary>
        private void RunFlashTask(FlashViewModel task, bool showInUiImmediately = true)
        {
            if (string.IsNullOrEmpty(SelectedPacPath)) return;

            // The firmware is not a local file yet, so the task is dropped without flashing.
            if (IsFirmwareDownloadActive || SelectedPacPath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                Application.Current.Dispatcher.Invoke(() => ActiveTasks.Remove(task));
                return;
            }

            // Without flash permission the attempt ends at once with a permission error and the
            // task is removed.
            if (!CanFlash)
            {
                LastError = Application.Current.TryFindResource("Str_NoPermission") as string ?? "Permission Denied";
                LastFlashStatus = "Error";
                SetWorkflowStage(StageError);
                OnPropertyChanged(nameof(ConnectStatusLabel));
                Application.Current.Dispatcher.Invoke(() => ActiveTasks.Remove(task));
                return;
            }

            string flashFile = SelectedPacPath;
            string? flashFwName = SelectedFirmwareName;
            var selectedFirmware = FindSelectedFirmwareInfo(flashFwName);
            bool preserveErrorStatusUntilProgress = false;
            bool taskShownInUi = showInUiImmediately;

            Application.Current.Dispatcher.Invoke(() =>
            {
                task.AttemptId = GenerateAttemptId(task.PortName);
                task.FirmwareDisplayName = flashFwName ?? System.IO.Path.GetFileName(flashFile);
                SetWorkflowStage(StageCheckingDevice);
                // Dispatcher.Invoke is synchronous, so this flag is set before the worker starts.
                // If the previous attempt failed, its error stays on screen until this attempt
                // reports progress, so a hidden retry that fails at once does not blank it.
                if (LastFlashStatus == "Error")
                {
                    preserveErrorStatusUntilProgress = true;
                }
                else
                {
                    LastFlashStatus = "Normal";
                    LastError = "";
                }
                OnPropertyChanged(nameof(ConnectStatusLabel));
            });

            // The worker resets every per-attempt field of the task, because a reused task still
            // holds the previous attempt's log and results.
            Task.Run(() =>
            {
                task.IsBusy = true;
                task.IsError = false;
                task.IsSuccess = false;
                task.Progress = 0;
                task.ElapsedSeconds = 0;
                task.Log = "";
                task.Imei = "";
                task.Status = "";
                task.IsExpanded = false;
                IsGlobalBusy = true;
                Application.Current.Dispatcher.Invoke(() => {
                    task.ShortLog = Application.Current.TryFindResource("Str_Flashing") as string ?? "Flashing...";
                    SetWorkflowStage(StageFlashing);
                });
                task.AppendLogLine($"[*] Attempt ID: {task.AttemptId}");
                task.AppendLogLine($"[*] Starting Flash on {task.PortName}");
                task.AppendLogLine($"[*] File: {Path.GetFileName(flashFile)}");

                CancellationTokenSource timerCts = new CancellationTokenSource();

                // Adds one to ElapsedSeconds about every second until the token is cancelled or
                // the task is no longer busy; the value is sent in the flash report.
                _ = Task.Run(async () =>
                {
                    while (!timerCts.IsCancellationRequested && task.IsBusy)
                    {
                        await Task.Delay(1000);
                        task.ElapsedSeconds++;
                    }
                });

                try
                {
                    // The toggle values are read once here and stay fixed for the whole flash.
                    var opts = new FlashOptions
                    {
                        PacFile = flashFile,
                        TargetPort = task.PortName,
                        InMemory = true,
                        DebugLevel = 0,
                        BypassFdl1 = IsBypassFdlEnabled,
                        ShouldReset = ShouldReset,
                        ShouldKeepCharge = ShouldKeepCharge,
                        ForceRepartition = IsForceRepartition
                    };

                    // Runs synchronously on this worker. Log, progress and IMEI callbacks update
                    // the task as the flash proceeds, and an exception means the flash failed.
                    PartitionFlasher.FlashPacImage(
                        opts,
                        log => { task.AppendLogLine(log); },
                        prog =>
                        {
                            if (prog > 0)
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    SetWorkflowStage(StageFlashing);
                                });
                            }
                            task.Progress = Math.Round(prog, 1);
                            // A hidden retry joins ActiveTasks only on its first positive
                            // progress, so attempts that fail before any progress never appear in
                            // the list.
                            if (!taskShownInUi && prog > 0)
                            {
                                taskShownInUi = true;
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (!ActiveTasks.Contains(task))
                                    {
                                        ActiveTasks.Add(task);
                                        OnPropertyChanged(nameof(IsWaitingForDevice));
                                        OnPropertyChanged(nameof(ShowFirmwareStatusPanel));
                                        OnPropertyChanged(nameof(ShowPostFlashAction));
                                        OnPropertyChanged(nameof(ConnectStatusLabel));
                                    }
                                });
                            }
                            if (preserveErrorStatusUntilProgress && prog > 0)
                            {
                                preserveErrorStatusUntilProgress = false;
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    LastFlashStatus = "Normal";
                                    LastError = "";
                                    SetWorkflowStage(StageFlashing);
                                    OnPropertyChanged(nameof(ConnectStatusLabel));
                                });
                            }
                        },
                        imei => { task.Imei = (Application.Current.TryFindResource("Str_ImeiPrefix") as string ?? "IMEI: ") + imei; task.AppendLogLine($"[*] Device IMEI: {imei}"); }
                    );

                    Application.Current.Dispatcher.Invoke(() => {
                        task.ShortLog = Application.Current.TryFindResource("Str_Done") as string ?? "Done";
                        task.WorkflowStage = Application.Current.TryFindResource("Str_StageSuccess") as string ?? "Success";
                        task.AppendLogLine(Application.Current.TryFindResource("Str_FlashComplete") as string ?? "[+] FLASH COMPLETE!");
                    });
                    task.IsSuccess = true;
                    // Starts the 500 ms cooldown on this port, checked by the scanner.
                    _portCooldownUntil[task.PortName] = DateTime.UtcNow.AddMilliseconds(500);
                    Application.Current.Dispatcher.Invoke(() => {
                        LastFlashStatus = "Success";
                        IsFirmwareArmed = false;
                        SetWorkflowStage(StageSuccess);
                        OnPropertyChanged(nameof(IsWaitingForDevice));
                        OnPropertyChanged(nameof(ConnectStatusLabel));
                        OnPropertyChanged(nameof(ShowFirmwareStatusPanel));
                        OnPropertyChanged(nameof(ShowPostFlashAction));
                    });
                    // Strips the localized prefix to get the bare IMEI; empty when no IMEI was
                    // reported.
                    var imeiVal = task.Imei.Replace(Application.Current.TryFindResource("Str_ImeiPrefix") as string ?? "IMEI: ", "").Trim();
                    // Logs over 20000 characters are cut down to the first 5000 and the last 10000
                    // with a marker between them. A 50000-character log is therefore sent as about
                    // 15000 characters plus the marker.
                    var logToUpload = string.IsNullOrEmpty(task.Log) ? "" : (task.Log.Length > 20000 ? task.Log.Substring(0, 5000) + "\n...[TRUNCATED_DUE_TO_SIZE]...\n" + task.Log.Substring(task.Log.Length - 10000) : task.Log);
                    SessionState.ReportFlash("FLASH_SUCCESS", flashFwName, StageSuccess, logToUpload, imeiVal, task.AttemptId, selectedFirmware?.Id ?? 0, selectedFirmware?.Name, selectedFirmware?.Version, "completed", task.ElapsedSeconds);

                    // Only server firmware marked DeleteAfterFlash is queued. The file itself is
                    // deleted later, on the next selection change, logout or exit.
                    if (!string.IsNullOrEmpty(flashFwName) && selectedFirmware != null && selectedFirmware.DeleteAfterFlash == 1)
                    {
                        Application.Current.Dispatcher.Invoke(() => QueueFirmwareDelete(flashFile));
                    }
                }
                catch (Exception ex)
                {
                    task.AppendLogLine($"\n[!] FLASH FAILED: {ex.Message}");
                    task.IsError = true;
                    task.WorkflowStage = Application.Current.TryFindResource("Str_StageError") as string ?? "Error";
                    _portCooldownUntil[task.PortName] = DateTime.UtcNow.AddMilliseconds(500);
                    // Stores the translated message for ConnectStatusLabel; the raw message stays
                    // in the task log.
                    LastError = ErrorTextTranslator.TranslateMessage(ex.Message);
                    Application.Current.Dispatcher.Invoke(() => {
                        LastFlashStatus = "Error";
                        IsFirmwareArmed = false;
                        SetWorkflowStage(StageError);
                        OnPropertyChanged(nameof(IsWaitingForDevice));
                        OnPropertyChanged(nameof(ConnectStatusLabel));
                        OnPropertyChanged(nameof(ShowFirmwareStatusPanel));
                        OnPropertyChanged(nameof(ShowPostFlashAction));
                    });
                    task.AppendLogLine($"{Application.Current.TryFindResource("Str_ErrorPrefix") ?? "[!] ERROR:"} {ex.Message}");
                    var imeiErr = task.Imei.Replace(Application.Current.TryFindResource("Str_ImeiPrefix") as string ?? "IMEI: ", "").Trim();
                    var logToUploadErr = string.IsNullOrEmpty(task.Log) ? "" : (task.Log.Length > 20000 ? task.Log.Substring(0, 5000) + "\n...[TRUNCATED_DUE_TO_SIZE]...\n" + task.Log.Substring(task.Log.Length - 10000) : task.Log);
                    // Failures are reported with the stage "fail" and status "failed", with the
                    // same log trimming as on success.
                    SessionState.ReportFlash("FLASH_ERROR", flashFwName, "fail", logToUploadErr, imeiErr, task.AttemptId, selectedFirmware?.Id ?? 0, selectedFirmware?.Name, selectedFirmware?.Version, "failed", task.ElapsedSeconds);
                }
                finally
                {
                    // Each attempt's task leaves ActiveTasks here, and the stage is worked out
                    // again from the final status. IsGlobalBusy is cleared only when no other task
                    // is still busy.
                    task.IsBusy = false;
                    timerCts.Cancel();
                    Application.Current.Dispatcher.Invoke(() => {
                        if (ActiveTasks.Contains(task)) ActiveTasks.Remove(task);
                        if (LastFlashStatus == "Success")
                        {
                            IsFirmwareArmed = false;
                            SetWorkflowStage(StageSuccess);
                        }
                        else if (LastFlashStatus == "Error")
                        {
                            IsFirmwareArmed = false;
                            SetWorkflowStage(StageError);
                        }
                        else if (IsFirmwareArmed)
                        {
                            SetWorkflowStage(StageWaitingForDevice);
                        }
                        OnPropertyChanged(nameof(IsWaitingForDevice));
                        OnPropertyChanged(nameof(ConnectStatusLabel));
                        OnPropertyChanged(nameof(ShowFirmwareStatusPanel));
                        OnPropertyChanged(nameof(ShowPostFlashAction));
                    });
                    if (!Application.Current.Dispatcher.Invoke(() => ActiveTasks.Any(t => t.IsBusy))) IsGlobalBusy = false;
                }
            });
        }

        /// <summary>
        /// Runs every two minutes until cancelled; a cancelled delay ends the loop. A blocked
        /// account logs out on the UI thread and stops the loop. A clean sync reloads permissions
        /// and the firmware list. Other errors and exceptions leave everything as it was until the
        /// next round.
        /// </summary>
        private async Task StartBackgroundSync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromMinutes(2), token);
                }
                catch { break; }

                if (token.IsCancellationRequested) return;

                try
                {
                    var error = await SessionState.SyncConfigAsync();
                    
                    if (error == "ACCOUNT_BLOCKED")
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Logout();
                            MessageBox.Show(Application.Current.TryFindResource("Str_AccountBlockedMsg") as string ?? "Your account has been blocked.", 
                                            Application.Current.TryFindResource("Str_AccessDenied") as string ?? "Access Denied", 
                                            MessageBoxButton.OK, 
                                            MessageBoxImage.Error);
                        });
                        break;
                    }

                    if (error == null)
                    {
                        LoadPermissions();
                        await SyncFirmwareList();
                    }
                }
                catch { }
            }
        }
    }
}
