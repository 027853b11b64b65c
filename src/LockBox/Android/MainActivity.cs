/*
 * Runs the app's single window: a fixed header and a scrollable content host are built once, and
 * each Show method rebuilds that host through BeginScreen, which records a screen id in _screen
 * for OnResume, back navigation, the poll timer and picker results to check. System pickers are
 * launched with a request code and a _pickerTarget, and OnActivityResult persists the returned
 * storage access before routing the URIs into the create or open state. Metadata and extraction
 * jobs are enqueued through OperationService and tracked by _currentOperationId with a 750 ms
 * redraw poll, while scheduled create tasks are stored through AppServices.Scheduler. Passwords
 * held in _create, _open and _schedulerExchangePassword are cleared on destroy.
 */
using System.Runtime.Versioning;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace LockBox.Android;

[Activity(
    Label = "@string/app_name",
    Name = "io.synotia.lockbox.MainActivity",
    Theme = "@android:style/Theme.Material.Light.NoActionBar",
    MainLauncher = true,
    Exported = true,
    EnableOnBackInvokedCallback = false,
    LaunchMode = LaunchMode.SingleTop,
    WindowSoftInputMode = SoftInput.AdjustResize,
    ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenSize)]
[IntentFilter(
    new[] { Intent.ActionView },
    Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
    DataMimeType = "application/x-lockbox")]
[IntentFilter(
    new[] { Intent.ActionView },
    Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
    DataScheme = "content",
    DataPathPattern = @".*\.lbx")]
[IntentFilter(
    new[] { Intent.ActionView },
    Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
    DataScheme = "file",
    DataPathPattern = @".*\.lbx")]
public sealed partial class MainActivity : Activity
{
    // Request codes tell OnActivityResult which picker answered, so the four values must stay
    // distinct from each other.
    private const int PickTreeRequest = 2101;
    private const int PickDocumentsRequest = 2102;
    private const int PickImportRequest = 2103;
    private const int PickExportRequest = 2104;
    // Equals 16,777,216 bytes (16 MiB).
    private const int MaxSchedulerExchangeBytes = 16 * 1024 * 1024;

    // Bound to the main looper, so posted callbacks such as the scroll reset and the operation
    // poll run on the UI thread, where views may be changed.
    private readonly Handler _handler = new(Looper.MainLooper!);
    private LinearLayout? _content;
    private ScrollView? _scroll;
    private TextView? _screenTitle;
    // Id of the screen last begun; OnResume, HandleBackNavigation, the poll and AssignTreeResult
    // compare it with string literals, so ids must match exactly.
    private string _screen = "welcome";
    // Set just before a picker launches and read when its result arrives; being a single value,
    // only the most recent pending pick is routed correctly.
    private PickerTarget _pickerTarget;
    private CreateState _create = new();
    private OpenState _open = new();
    // Job whose progress screen was last shown; the poll and the keys-screen branch of
    // AssignTreeResult read it.
    private Guid? _currentOperationId;
    private bool _pollScheduled;
    // Emptied when an import or export pick is cancelled and in OnDestroy, so it does not outlive
    // the exchange it was entered for.
    private string _schedulerExchangePassword = "";

    // Validates the task name and start time, stores a clone of the configured create operation as
    // the task template, then clears the form's secrets; any exception is shown in a dialog
    // instead of propagating.
    private void CreateScheduledTask()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_create.TaskName))
                throw new InvalidOperationException(Localizer.Translate("SchedulerTaskNameRequired"));
            // The start must be strictly later than now; a time equal to the current moment is
            // rejected.
            if (_create.StartAt <= DateTimeOffset.Now)
                throw new InvalidOperationException(Localizer.Translate("SchedulerStartInPast"));

            var scheduled = CloneOperation(_create.Operation);
            // A fresh id keeps the stored template from sharing its id with the operation still
            // held in _create.
            scheduled.Id = Guid.NewGuid();
            scheduled.Kind = AndroidOperationKind.Create;
            scheduled.DeleteSourceAfterSuccess = _create.Operation.DeleteSourceAfterSuccess;
            AppServices.Scheduler.AddTask(new AndroidScheduledTask
            {
                Name = _create.TaskName.Trim(),
                Frequency = _create.Frequency,
                StartAt = _create.StartAt,
                Template = scheduled
            });
            // Reached only after AddTask succeeds; if storing throws, the catch leaves the
            // passwords in place so the user can retry.
            _create.ResetSecrets();
            // Without exact alarms the user gets a warning whose OK opens the system setting, and
            // this path returns before the success message and the scheduler screen.
            if (!AppServices.Scheduler.CanUseExactAlarms())
            {
                Message(
                    Localizer.Translate("AndroidExactAlarmWarning"),
                    () => AppServices.Scheduler.OpenExactAlarmSettings(this));
                return;
            }

            Message(Localizer.Translate("SchedulerTaskCreated"), ShowScheduler);
        }
        catch (Exception exception) { Message(exception.Message); }
    }

    // Checks run in order and the first failure throws with a localized message; the master
    // confirmation comes from _create, while the destruction confirmation is passed in by the
    // caller.
    private void ValidateCreateSetup(string destructionConfirmation)
    {
        if (string.IsNullOrWhiteSpace(_create.Operation.SourceTreeUri))
            throw new InvalidOperationException(Localizer.Translate("ErrorChooseSourceFolder"));
        if (string.IsNullOrWhiteSpace(_create.Operation.OutputTreeUri))
            throw new InvalidOperationException(Localizer.Translate("ErrorChooseOutputFolder"));
        // Output comes first and source second here, the same argument order AssignTreeResult uses
        // when either folder is picked.
        if (new SafStorage(this).IsSameOrDescendantTree(
            _create.Operation.OutputTreeUri,
            _create.Operation.SourceTreeUri))
            throw new InvalidOperationException(Localizer.Translate("ErrorContainerInsideSourceChooseOther"));
        ValidateSecret(
            _create.Operation.MasterPassword,
            Localizer.Translate("ErrorEnterMasterPassword"),
            Localizer.Translate("MasterPasswordLabel"));
        // String == is an ordinal comparison, so the confirmation must match character for
        // character.
        if (_create.Operation.MasterPassword != _create.Confirmation)
            throw new InvalidOperationException(Localizer.Translate("ErrorMasterPasswordMismatch"));
        // The destruction password is optional; when it is null or empty, none of its checks run.
        if (!string.IsNullOrEmpty(_create.Operation.DestructionPassword))
        {
            ValidateSecret(
                _create.Operation.DestructionPassword,
                Localizer.Translate("ErrorEnterDestructionPassword"),
                Localizer.Translate("ContainerDestructionPasswordLabel"));
            if (_create.Operation.DestructionPassword != destructionConfirmation)
                throw new InvalidOperationException(Localizer.Translate("ErrorDestructionPasswordMismatch"));
            // Checked last, after both secrets have passed ValidateSecret, so an identical pair is
            // reported as a match rather than as a format error.
            if (_create.Operation.DestructionPassword == _create.Operation.MasterPassword)
                throw new InvalidOperationException(Localizer.Translate("ErrorDestructionPasswordMatchesMaster"));
        }
    }

    // Accepts integers from 1 to maximum inclusive; with maximum 3, "3" returns 3 while "0", "4"
    // or "x" throw a message naming the limit and the current edition.
    private static int ParseLayerCount(string text, int maximum)
    {
        if (!int.TryParse(text, out var value) || value < 1 || value > maximum)
            throw new InvalidOperationException(Localizer.Translate(
                "LicenseRestrictionLayerCount",
                maximum,
                EditionLabels.EditionName(AndroidLicenseManager.Current.Edition)));
        return value;
    }

    // Converts a size typed in the unit chosen by index: 0 bytes, 1 KiB, 2 MiB, 3 GiB, and any
    // other index counts as bytes. For example, "1.5" with index 2 gives 1.5 × 1,048,576 =
    // 1,572,864. Zero is allowed and negatives are rejected.
    private static long ParseSize(string text, int unitIndex)
    {
        // decimal.TryParse uses the current culture, so the decimal separator follows the device
        // locale.
        if (!decimal.TryParse(text, out var value) || value < 0)
            throw new InvalidOperationException(Localizer.Translate("ErrorInvalidPadding"));
        var multiplier = unitIndex switch
        {
            0 => 1m,
            1 => 1024m,
            2 => 1024m * 1024m,
            3 => 1024m * 1024m * 1024m,
            _ => 1m
        };
        // The cast truncates fractions toward zero, so "0.5" bytes gives 0; a product beyond
        // long's range raises OverflowException, which is reported as invalid padding.
        try { return checked((long)(value * multiplier)); }
        catch (OverflowException) { throw new InvalidOperationException(Localizer.Translate("ErrorInvalidPadding")); }
    }

    // A secret must be non-empty, at most 512 characters long, and made only of printable ASCII
    // from '!' to '~'. Spaces, control characters and non-ASCII letters all fail, so "pass word"
    // is rejected because of its space.
    private static void ValidateSecret(string? value, string requiredMessage, string fieldLabel)
    {
        if (string.IsNullOrEmpty(value)) throw new InvalidOperationException(requiredMessage);
        if (value.Length > 512)
            throw new InvalidOperationException(Localizer.Translate(
                "ErrorSecretTooLong",
                fieldLabel,
                512));
        if (value.Any(character => character < '!' || character > '~'))
            throw new InvalidOperationException(Localizer.Translate("ErrorSecretAscii"));
    }

    private static AndroidOperation CloneOperation(AndroidOperation operation) => operation.Copy();

    private static string DisplayUri(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        return Uri.UnescapeDataString(value.Split('/').LastOrDefault() ?? value);
    }

    // Services are initialized before anything reads AppServices. The recovery run and the list of
    // interrupted Android operations are captured before cleanup and resume run, and their counts
    // drive the notice shown at the end.
    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        AppServices.Initialize(this);
        // Paired with the unsubscribe in OnDestroy, so the event does not keep a destroyed
        // activity reachable.
        Localizer.LanguageChanged += OnLanguageChanged;
        var recoveryRun = OperationRecoveryService.StartBackgroundRecovery();
        var androidInterrupted = AppServices.Operations.InterruptedForNotification();
        OperationService.CleanupInterruptedAsync(this);
        OperationService.ResumePending(this);
        // FLAG_SECURE blocks screenshots and hides the window content in the recent-apps view.
        Window?.AddFlags(WindowManagerFlags.Secure);
        // From API 35 the window is drawn edge to edge and BuildShell pads the content from insets
        // instead, so the status bar colour is set only on older versions.
        if (!OperatingSystem.IsAndroidVersionAtLeast(35))
            Window?.SetStatusBarColor(Color.Rgb(18, 30, 49));
        BuildShell();
        RequestNotificationPermission();
        // A launch through a view intent goes straight to the open setup; any other launch shows
        // the welcome screen.
        if (!HandleIncomingIntent(Intent)) ShowWelcome();
        // Runs after the shell and the first screen exist, so the dialog appears over them.
        ShowInterruptedOperationNotice(recoveryRun.InterruptedOperationCount, androidInterrupted);
    }

    // Shows a non-cancelable notice when either count is non-zero. Only the Android operation ids
    // captured here are marked as noticed, and only when OK is tapped; the core count only decides
    // whether the dialog appears.
    private void ShowInterruptedOperationNotice(
        int coreInterruptedCount,
        IReadOnlyList<AndroidOperation> androidInterrupted)
    {
        if (coreInterruptedCount == 0 && androidInterrupted.Count == 0) return;

        var ids = androidInterrupted.Select(operation => operation.Id).ToList();
        // The builder binding returns nullable values, hence the null-conditional chain.
        new AlertDialog.Builder(this)
            .SetTitle(Localizer.Translate("InterruptedOperationTitle"))
            ?.SetMessage(Localizer.Translate("InterruptedOperationMessage"))
            ?.SetCancelable(false)
            ?.SetPositiveButton(Localizer.Translate("OkButton"), (_, _) =>
                AppServices.Operations.MarkInterruptionNoticeShown(ids))
            ?.Show();
    }

    // With LaunchMode.SingleTop, a view intent that arrives while this activity is on top comes
    // here instead of creating a new instance.
    protected override void OnNewIntent(Intent? intent)
    {
        base.OnNewIntent(intent);
        if (intent is null) return;
        // Replacing Intent makes later reads of the activity's intent see this one instead of the
        // launch intent.
        Intent = intent;
        HandleIncomingIntent(intent);
    }

    // Refreshes the scheduler status and redraws the scheduler or operation screen, so changes
    // made while the activity was paused, for example in the exact-alarm settings, are shown;
    // other screens are left as they were.
    protected override void OnResume()
    {
        base.OnResume();
        AppServices.Scheduler.RefreshStatus();
        if (_screen == "scheduler") ShowScheduler();
        else if (_screen == "operation" && _currentOperationId is not null)
            RenderOperation(_currentOperationId.Value);
    }

    public override void OnBackPressed()
    {
        HandleBackNavigation();
    }

    // Back from any screen other than welcome returns to welcome rather than to the previous
    // screen; from welcome it finishes the activity.
    private void HandleBackNavigation()
    {
        if (_screen == "welcome")
            Finish();
        else
            ShowWelcome();
    }

    // Secrets and language handler are released before the base call tears the activity down.
    protected override void OnDestroy()
    {
        _schedulerExchangePassword = "";
        _create.ResetSecrets();
        _open.Clear();
        Localizer.LanguageChanged -= OnLanguageChanged;
        base.OnDestroy();
    }

    protected override void OnActivityResult(int requestCode, Result resultCode, Intent? data)
    {
        base.OnActivityResult(requestCode, resultCode, data);
        // A cancelled pick or a result without data ends here; for import or export it also drops
        // the password that was waiting for the file.
        if (resultCode != Result.Ok || data is null)
        {
            if (requestCode is PickImportRequest or PickExportRequest)
                _schedulerExchangePassword = "";
            return;
        }
        if (requestCode == PickTreeRequest && data.Data is not null)
        {
            var uri = data.Data;
            // Access is persisted before the URI is stored, so the folder stays usable after a
            // restart.
            new SafStorage(this).PersistAccess(uri, data.Flags);
            AssignTreeResult(uri.ToString() ?? "");
            return;
        }
        if (requestCode == PickDocumentsRequest)
        {
            // A multi-select result may carry its URIs in Data, in ClipData or in both, so they
            // are gathered and de-duplicated first.
            var uris = ReadResultUris(data);
            foreach (var uri in uris) new SafStorage(this).PersistAccess(uri, data.Flags);
            AssignDocumentResult(uris.Select(uri => uri.ToString() ?? "").ToList());
            return;
        }
        if (requestCode == PickImportRequest && data.Data is not null)
        {
            ImportSchedulerFile(data.Data);
            return;
        }
        if (requestCode == PickExportRequest && data.Data is not null)
            ExportSchedulerFile(data.Data);
    }

    // Builds the window once: a dark header whose title returns to welcome, then a ScrollView
    // holding the content host that every BeginScreen call empties and refills.
    private void BuildShell()
    {
        var root = new LinearLayout(this) { Orientation = Orientation.Vertical };
        root.LayoutParameters = MatchParent();
        // API 35 enforces edge-to-edge drawing, so padding comes from InsetsListener there, while
        // older versions rely on fitsSystemWindows.
        if (OperatingSystem.IsAndroidVersionAtLeast(35))
        {
            root.SetOnApplyWindowInsetsListener(new InsetsListener());
            root.RequestApplyInsets();
        }
        else
        {
            root.SetFitsSystemWindows(true);
        }
        root.SetBackgroundColor(Color.Rgb(245, 248, 252));

        var header = new LinearLayout(this) { Orientation = Orientation.Horizontal };
        header.LayoutParameters = new LinearLayout.LayoutParams(
            ViewGroup.LayoutParams.MatchParent,
            ViewGroup.LayoutParams.WrapContent);
        header.SetMinimumHeight(Dp(64));
        header.SetGravity(GravityFlags.CenterVertical);
        header.SetPadding(Dp(16), Dp(8), Dp(16), Dp(8));
        header.SetBackgroundColor(Color.Rgb(18, 30, 49));
        var title = new TextView(this) { Text = "LockBox", TextSize = 23, Gravity = GravityFlags.CenterVertical };
        // ContentDescription holds automation ids throughout this class, as MakeButton does with
        // its automationId argument.
        title.ContentDescription = "WindowTitleLockBox";
        title.LayoutParameters = new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1);
        title.SetMinHeight(Dp(48));
        title.SetTextColor(Color.White);
        title.SetTypeface(null, TypefaceStyle.Bold);
        title.Click += (_, _) => ShowWelcome();
        header.AddView(title);
        root.AddView(header);

        _screenTitle = new TextView(this) { TextSize = 24 };
        _screenTitle.ContentDescription = "ScreenTitle";
        _screenTitle.SetTextColor(Color.Rgb(18, 30, 49));
        _screenTitle.SetTypeface(null, TypefaceStyle.Bold);
        _content = new LinearLayout(this) { Orientation = Orientation.Vertical };
        _content.ContentDescription = "ContentHost";
        _content.SetPadding(Dp(18), Dp(16), Dp(18), Dp(32));
        _content.AddView(_screenTitle);
        _scroll = new ScrollView(this) { FillViewport = true };
        _scroll.LayoutParameters = MatchParent();
        _scroll.AddView(_content);
        // Height 0 with weight 1 lets the scroll area take all the height left below the header.
        root.AddView(
            _scroll,
            new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, 0, 1));
        SetContentView(root);
    }

    // Clears the host, applies right-to-left direction when the language needs it, and adds a
    // fresh title view plus an optional grey subtitle.
    private void BeginScreen(string id, string title, string? subtitle = null)
    {
        _screen = id;
        _content!.RemoveAllViews();
        _content.LayoutDirection = Localizer.IsRightToLeft
            ? global::Android.Views.LayoutDirection.Rtl
            : global::Android.Views.LayoutDirection.Ltr;
        _screenTitle = new TextView(this) { Text = title, TextSize = 24 };
        _screenTitle.ContentDescription = "ScreenTitle";
        _screenTitle.SetTextColor(Color.Rgb(18, 30, 49));
        _screenTitle.SetTypeface(null, TypefaceStyle.Bold);
        _content.AddView(_screenTitle);
        // Posted to the looper so the jump to the top runs after the current rebuild, not before
        // the new children exist.
        _handler.Post(() => _scroll!.ScrollTo(0, 0));
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            var label = Label(subtitle, 15);
            label.SetTextColor(Color.Rgb(70, 85, 105));
            _content.AddView(label);
        }
    }

    // Builds a static information screen whose only action returns to welcome.
    private void ShowAbout()
    {
        BeginScreen("about", Localizer.Translate("AboutDialogTitle"));
        _content!.AddView(Label(Localizer.Translate("AboutVersionLabel") + ": 1.2.46", 18));
        _content.AddView(Label(Localizer.Translate("AboutDeveloperLabel") + ": SynoTia", 15));
        _content.AddView(Label(Localizer.Translate("AboutDownloadLabel") + ":\nhttps://downloads.example", 15));
        _content.AddView(Label(Localizer.Translate("AboutFeedbackLabel") + ": feedback@mail.example", 15));
        _content.AddView(SecondaryButton(
            Localizer.Translate("BackButton"),
            "AboutCloseButton",
            (_, _) => ShowWelcome()));
    }

    // The license status is read once when the screen is built, so the copy button copies the
    // device id shown at that moment.
    private void ShowLicense()
    {
        BeginScreen("license", Localizer.Translate("LicenseDialogTitle"));
        var status = AndroidLicenseManager.Current;
        _content!.AddView(Label(Localizer.Translate("LicenseDeviceIdLabel", status.DeviceId), 15));
        _content.AddView(SecondaryButton(
            Localizer.Translate("CopyDeviceIdButton"),
            "LicenseCopyDeviceIdButton",
            (_, _) =>
            {
                CopyText(status.DeviceId);
                Toast.MakeText(this, Localizer.Translate("LicenseDeviceIdCopied"), ToastLength.Short)?.Show();
            }));
        // Multi-line input accepting up to 16,384 characters.
        var key = Input(Localizer.Translate("LicenseKeyLabel"), "LicenseKeyTextBox", false, 16_384);
        key.SetSingleLine(false);
        key.SetMinLines(4);
        _content.AddView(key);
        _content.AddView(PrimaryButton(
            Localizer.Translate("ActivateButton"),
            "LicenseDialogActivateButton",
            (_, _) =>
            {
                try
                {
                    // On success, the dialog's OK leads to welcome; a failed activation leaves the
                    // typed key in place and shows the exception text.
                    var activated = AndroidLicenseManager.Activate(key.Text ?? "");
                    Message(
                        Localizer.Translate("ActivateButton") + ": " +
                        Localizer.Translate("LicenseStatusLine", EditionLabels.EditionName(activated.Edition)),
                        ShowWelcome);
                }
                catch (Exception exception) { Message(exception.Message); }
            }));
        _content.AddView(SecondaryButton(
            Localizer.Translate("CancelButton"),
            "LicenseDialogCancelButton",
            (_, _) => ShowWelcome()));
    }

    // Records the job, draws it and starts the poll that keeps redrawing it.
    private void ShowOperation(Guid id)
    {
        _currentOperationId = id;
        BeginScreen("operation", Localizer.Translate("AndroidOperationsTitle"));
        RenderOperation(id);
        ScheduleOperationPoll();
    }

    // Redraws one job from its stored record; if the record is gone, the operations list is shown
    // instead.
    private void RenderOperation(Guid id)
    {
        var operation = AppServices.Operations.Find(id);
        if (operation is null) { ShowOperations(); return; }
        BeginScreen("operation", OperationKindName(operation.Kind));
        _currentOperationId = id;
        var progress = new ProgressBar(this, null, global::Android.Resource.Attribute.ProgressBarStyleHorizontal)
        {
            Max = 100,
            Progress = (int)Math.Round(operation.Progress * 100)
        };
        progress.ContentDescription = "OperationProgress";
        _content!.AddView(progress, FullWidth(Dp(30)));
        _content.AddView(Label(OperationStatusName(operation.Status) + "\n" + operation.Message, 16));
        if (!string.IsNullOrWhiteSpace(operation.Error))
        {
            var error = Label(operation.Error, 14);
            error.SetTextColor(Color.Rgb(180, 25, 40));
            _content.AddView(error);
        }
        // Only unfinished jobs can be cancelled, and only completed metadata or browse jobs offer
        // a next step.
        if (operation.Status is AndroidOperationStatus.Queued or AndroidOperationStatus.Running)
            _content.AddView(SecondaryButton(
                Localizer.Translate("CancelButton"),
                "OperationCancelButton",
                (_, _) => OperationService.Cancel(this, operation.Id)));
        else if (operation.Status == AndroidOperationStatus.Completed && operation.Kind == AndroidOperationKind.Metadata)
            _content.AddView(PrimaryButton(
                Localizer.Translate("NextButton"),
                "MetadataNextButton",
                (_, _) => ShowOpenKeys(operation)));
        else if (operation.Status == AndroidOperationStatus.Completed && operation.Kind == AndroidOperationKind.Browse)
            _content.AddView(PrimaryButton(
                Localizer.Translate("BrowseOpenButton"),
                "BrowserContentButton",
                (_, _) => ShowBrowserResult(operation)));
        _content.AddView(SecondaryButton(
            Localizer.Translate("AndroidOperationsTitle"),
            "OperationListButton",
            (_, _) => ShowOperations()));
        _content.AddView(SecondaryButton(
            Localizer.Translate("BackButton"),
            "OperationBackButton",
            (_, _) => ShowWelcome()));
    }

    // At most one poll is pending at a time. Each tick redraws only while the operation screen is
    // visible, and polling stops on its own once it has drawn the finished job.
    private void ScheduleOperationPoll()
    {
        // Prevents a second timer chain when ShowOperation runs again while a poll is pending.
        if (_pollScheduled) return;
        _pollScheduled = true;
        _handler.PostDelayed(() =>
        {
            _pollScheduled = false;
            // Also exits when the id was cleared, so no further poll is queued.
            if (_currentOperationId is not Guid id) return;
            var operation = AppServices.Operations.Find(id);
            if (_screen == "operation" && operation is not null)
            {
                RenderOperation(id);
                if (operation.Status is AndroidOperationStatus.Queued or AndroidOperationStatus.Running)
                    ScheduleOperationPoll();
            }
        }, 750);
    }

    // The target is stored before launching, since the result callback only sees the request code.
    // Read, write, persistable and prefix grants are requested for the chosen folder tree.
    private void PickTree(PickerTarget target)
    {
        _pickerTarget = target;
        var intent = new Intent(Intent.ActionOpenDocumentTree)
            .AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission |
                      ActivityFlags.GrantPersistableUriPermission | ActivityFlags.GrantPrefixUriPermission);
        StartActivityForResult(intent, PickTreeRequest);
    }

    // Lets the user pick several openable documents of any MIME type, with read and persistable
    // grants.
    private void PickContainers()
    {
        _pickerTarget = PickerTarget.Containers;
        var intent = new Intent(Intent.ActionOpenDocument)
            .SetType("*/*")
            .PutExtra(Intent.ExtraAllowMultiple, true)
            .AddCategory(Intent.CategoryOpenable)
            .AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantPersistableUriPermission);
        StartActivityForResult(intent, PickDocumentsRequest);
    }

    // Only ACTION_VIEW with data is handled. It replaces the whole open state, dropping any
    // earlier password and selection, with that single URI, persists access using the intent's
    // flags and shows the non-browse setup. It returns false otherwise, so OnCreate falls back to
    // welcome.
    private bool HandleIncomingIntent(Intent? intent)
    {
        if (intent?.Action != Intent.ActionView || intent.Data is null) return false;
        _open = new OpenState { ContainerUris = [intent.Data.ToString() ?? ""] };
        new SafStorage(this).PersistAccess(intent.Data, intent.Flags);
        ShowOpenSetup(false);
        return true;
    }

    // Routes a picked folder according to the target stored before the pick.
    private void AssignTreeResult(string uri)
    {
        switch (_pickerTarget)
        {
            case PickerTarget.SourceTree:
                // A source that overlaps the current output is refused with a message; the earlier
                // folder and the current screen stay unchanged.
                if (!string.IsNullOrWhiteSpace(_create.Operation.OutputTreeUri) &&
                    new SafStorage(this).IsSameOrDescendantTree(_create.Operation.OutputTreeUri, uri))
                {
                    Message(Localizer.Translate("ErrorContainerInsideSourceChooseOther"));
                    break;
                }
                _create.Operation.SourceTreeUri = uri;
                ShowCreateSetup(_create.Scheduler);
                break;
            case PickerTarget.OutputTree:
                // The same overlap rule from the output side; the previous output folder is kept
                // on refusal.
                if (!string.IsNullOrWhiteSpace(_create.Operation.SourceTreeUri) &&
                    new SafStorage(this).IsSameOrDescendantTree(uri, _create.Operation.SourceTreeUri))
                {
                    Message(Localizer.Translate("ErrorContainerInsideSourceChooseOther"));
                    break;
                }
                _create.Operation.OutputTreeUri = uri;
                ShowCreateSetup(_create.Scheduler);
                break;
            case PickerTarget.OpenOutputTree:
                _open.OutputTreeUri = uri;
                // The keys screen belongs to the metadata job last shown.
                if (_screen == "keys") ShowOpenKeys(AppServices.Operations.Find(_currentOperationId!.Value)!);
                else ShowOpenSetup(_open.Browse);
                break;
            // Resumes an extraction that was waiting for a folder, or reopens the browse result
            // when no paths are pending.
            case PickerTarget.BrowserOutputTree:
                _open.OutputTreeUri = uri;
                if (_open.PendingBrowserOperation is not null && _open.PendingBrowserEntryPaths.Count > 0)
                    StartBrowserExtraction(_open.PendingBrowserOperation, _open.PendingBrowserEntryPaths.ToList());
                else if (_open.PendingBrowserOperation is not null)
                    ShowBrowserResult(_open.PendingBrowserOperation);
                break;
        }
    }

    // Ignores document results that were not requested for containers.
    private void AssignDocumentResult(List<string> uris)
    {
        if (_pickerTarget != PickerTarget.Containers) return;
        _open.ContainerUris = uris;
        ShowOpenSetup(_open.Browse);
    }

    // Collects Data first and then each ClipData item, keeping the first occurrence of each URI
    // string; the result is empty when neither is set.
    private static IReadOnlyList<global::Android.Net.Uri> ReadResultUris(Intent data)
    {
        var result = new List<global::Android.Net.Uri>();
        if (data.Data is not null) result.Add(data.Data);
        if (data.ClipData is not null)
        {
            for (var index = 0; index < data.ClipData.ItemCount; index++)
            {
                var uri = data.ClipData.GetItemAt(index)?.Uri;
                if (uri is not null) result.Add(uri);
            }
        }
        return result.DistinctBy(uri => uri.ToString()).ToList();
    }

    private void RequestNotificationPermission()
    {
        // Notification permission is a runtime permission only from API 33, so older versions skip
        // the request.
        if (OperatingSystem.IsAndroidVersionAtLeast(33) &&
            this.CheckSelfPermission(Manifest.Permission.PostNotifications) != Permission.Granted)
            RequestPermissions([Manifest.Permission.PostNotifications], 5001);
    }

    private Button PrimaryButton(string text, string automationId, EventHandler handler) =>
        MakeButton(text, automationId, handler, Color.Rgb(30, 105, 185), Color.White);

    private Button SecondaryButton(string text, string automationId, EventHandler handler) =>
        MakeButton(text, automationId, handler, Color.Rgb(225, 234, 244), Color.Rgb(18, 50, 85));

    // Shows a lock-prefixed, greyed button whose tap explains edition availability instead of
    // running the feature.
    private Button LockedEditionButton(string text, string automationId, string availabilityKey)
    {
        var button = MakeButton("🔒 " + text, automationId, (_, _) => ShowEditionAvailability(availabilityKey),
            Color.Rgb(218, 222, 228), Color.Rgb(88, 94, 104));
        button.SetTypeface(null, TypefaceStyle.Bold);
        return button;
    }

    // Puts the control and a 52 dp "?" button in one row added to _content. The control takes the
    // remaining width through weight 1, so callers must not add the control themselves.
    private void AddEditionHelp(View control, string automationId, string availabilityKey)
    {
        var row = new LinearLayout(this) { Orientation = Orientation.Horizontal };
        row.LayoutParameters = FullWidth();
        row.SetGravity(GravityFlags.CenterVertical);
        control.LayoutParameters = new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1);
        row.AddView(control);
        var help = MakeButton("?", automationId, (_, _) => ShowEditionAvailability(availabilityKey),
            Color.Rgb(218, 222, 228), Color.Rgb(55, 65, 81));
        help.SetTypeface(null, TypefaceStyle.Bold);
        help.LayoutParameters = new LinearLayout.LayoutParams(Dp(52), Dp(52));
        ((LinearLayout.LayoutParams)help.LayoutParameters).SetMargins(Dp(8), Dp(8), 0, 0);
        row.AddView(help);
        _content!.AddView(row);
    }

    // The translated message receives the current edition's name as its argument.
    private void ShowEditionAvailability(string availabilityKey) =>
        Message(Localizer.Translate(availabilityKey, EditionLabels.EditionName(AndroidLicenseManager.Current.Edition)));

    // Every button is full width with a 52 dp minimum height; the margin cast works because
    // FullWidth has just assigned LinearLayout parameters.
    private Button MakeButton(string text, string automationId, EventHandler handler, Color background, Color foreground)
    {
        var button = new Button(this) { Text = text, TextSize = 15 };
        button.ContentDescription = automationId;
        button.LayoutParameters = FullWidth();
        button.SetMinHeight(Dp(52));
        button.SetPadding(Dp(14), Dp(10), Dp(14), Dp(10));
        button.SetAllCaps(false);
        button.SetTextColor(foreground);
        button.SetBackgroundColor(background);
        button.Click += handler;
        ((LinearLayout.LayoutParams)button.LayoutParameters!).SetMargins(0, Dp(8), 0, 0);
        return button;
    }

    private TextView Label(string text, float size)
    {
        var label = new TextView(this) { Text = text, TextSize = size };
        label.LayoutParameters = FullWidth();
        label.SetPadding(0, Dp(8), 0, Dp(4));
        label.SetTextColor(Color.Rgb(35, 50, 70));
        return label;
    }

    // A bold label with extra top padding to separate form sections.
    private TextView SectionTitle(string text)
    {
        var label = Label(text, 18);
        label.SetTypeface(null, TypefaceStyle.Bold);
        label.SetPadding(0, Dp(18), 0, Dp(4));
        return label;
    }

    private CheckBox Check(string text, string automationId, bool isChecked)
    {
        var check = new CheckBox(this) { Text = text, Checked = isChecked, TextSize = 15 };
        check.ContentDescription = automationId;
        check.LayoutParameters = FullWidth();
        return check;
    }

    private Spinner Spinner(IEnumerable<string> values, string automationId)
    {
        var spinner = new Spinner(this);
        spinner.ContentDescription = automationId;
        spinner.LayoutParameters = FullWidth();
        spinner.SetMinimumHeight(Dp(52));
        spinner.Adapter = new ArrayAdapter<string>(
            this,
            global::Android.Resource.Layout.SimpleSpinnerDropDownItem,
            values.ToList());
        return spinner;
    }

    private LinearLayout.LayoutParams FullWidth(int height = ViewGroup.LayoutParams.WrapContent) =>
        new(ViewGroup.LayoutParams.MatchParent, height);

    private static LinearLayout.LayoutParams MatchParent() =>
        new(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
    // Scales density-independent pixels to device pixels; at density 2.75, Dp(52) gives 143.
    private int Dp(int value) => (int)Math.Round(value * Resources!.DisplayMetrics!.Density);

    // Shows a modal dialog whose OK runs after. Dismissing the dialog without tapping OK does not
    // run it.
    private void Message(string message, Action? after = null)
    {
        var builder = new AlertDialog.Builder(this);
        if (builder is null)
            throw new InvalidOperationException("Android dialog builder is unavailable.");
        builder.SetTitle("LockBox");
        builder.SetMessage(message);
        builder.SetPositiveButton(
            Localizer.Translate("OkButton"),
            (_, _) => after?.Invoke());
        var dialog = builder.Create() ?? throw new InvalidOperationException("Android dialog is unavailable.");
        dialog.Show();
    }

    private void CopyText(string value)
    {
        // The clip carries the label "LockBox" and the value as plain text.
        var manager = (ClipboardManager)GetSystemService(ClipboardService)!;
        manager.PrimaryClip = ClipData.NewPlainText("LockBox", value);
    }

    // Unknown kinds fall back to the operations title.
    private static string OperationKindName(AndroidOperationKind kind) => kind switch
    {
        AndroidOperationKind.Create => Localizer.Translate("CreateContainerButton"),
        AndroidOperationKind.Metadata => Localizer.Translate("ReadMetadataButton"),
        AndroidOperationKind.Open => Localizer.Translate("OpenContainerButton"),
        AndroidOperationKind.Browse => Localizer.Translate("BrowseContainerButton"),
        AndroidOperationKind.BrowserExtract => Localizer.Translate("BrowseExtractSelectedButton"),
        _ => Localizer.Translate("AndroidOperationsTitle")
    };

    // Running and Completed reuse scheduler status strings; any other value shows the generic
    // error text.
    private static string OperationStatusName(AndroidOperationStatus status) => status switch
    {
        AndroidOperationStatus.Queued => Localizer.Translate("AndroidOperationQueued"),
        AndroidOperationStatus.Running => Localizer.Translate("SchedulerTaskStatusRunning"),
        AndroidOperationStatus.Completed => Localizer.Translate("SchedulerTaskStatusCompleted"),
        AndroidOperationStatus.Failed => Localizer.Translate("SchedulerTaskStatusFailed"),
        AndroidOperationStatus.Cancelled => Localizer.Translate("AndroidOperationCancelled"),
        _ => Localizer.Translate("ErrorMessageGeneric")
    };

    // Needs at least one container and valid open inputs. It then enqueues a metadata job carrying
    // all chosen container URIs, the output folder, the password and the current edition, and
    // switches to its progress screen.
    private void StartReadMetadata()
    {
        try
        {
            if (_open.ContainerUris.Count == 0)
                throw new InvalidOperationException(Localizer.Translate("ErrorChooseContainerPath"));
            ValidateOpenInputs();
            var operation = new AndroidOperation
            {
                Kind = AndroidOperationKind.Metadata,
                ContainerDocumentUris = _open.ContainerUris.ToList(),
                OutputTreeUri = _open.OutputTreeUri,
                MasterPassword = _open.MasterPassword,
                LicenseEdition = AndroidLicenseManager.Current.Edition
            };
            var id = OperationService.Enqueue(this, operation);
            ShowOperation(id);
        }
        catch (Exception exception) { Message(exception.Message); }
    }

    // Accepts 1 to 10,000 paths. Without an output folder, it stores the browse job and paths,
    // then opens the folder picker; AssignTreeResult resumes from there.
    private void StartBrowserExtraction(AndroidOperation browserOperation, List<string> entryPaths)
    {
        // An empty selection gets its own message, while more than 10,000 paths get the generic
        // error.
        if (entryPaths.Count == 0 || entryPaths.Count > 10_000)
        {
            Message(entryPaths.Count == 0
                ? Localizer.Translate("ErrorNoBrowserSelection")
                : Localizer.Translate("ErrorMessageGeneric"));
            return;
        }
        if (string.IsNullOrWhiteSpace(_open.OutputTreeUri))
        {
            _open.PendingBrowserOperation = browserOperation;
            // Stored as a copy, so later changes to the caller's list do not alter the pending
            // selection.
            _open.PendingBrowserEntryPaths = entryPaths.ToList();
            PickTree(PickerTarget.BrowserOutputTree);
            return;
        }
        try
        {
            // The extraction refers to the browse job by ParentOperationId and sets no
            // MasterPassword of its own.
            var operation = new AndroidOperation
            {
                Kind = AndroidOperationKind.BrowserExtract,
                ParentOperationId = browserOperation.Id,
                SelectedEntryPaths = entryPaths,
                OutputTreeUri = _open.OutputTreeUri,
                LicenseEdition = AndroidLicenseManager.Current.Edition
            };
            // Cleared before enqueueing, so a later folder pick does not start this extraction a
            // second time.
            _open.PendingBrowserEntryPaths.Clear();
            ShowOperation(OperationService.Enqueue(this, operation));
        }
        catch (Exception exception) { Message(exception.Message); }
    }

    // Removes the task only when the positive button is tapped, then rebuilds the scheduler screen
    // so the list reflects the removal.
    private void ConfirmRemoveTask(AndroidScheduledTask task)
    {
        var builder = new AlertDialog.Builder(this);
        if (builder is null)
            throw new InvalidOperationException("Android dialog builder is unavailable.");
        builder.SetTitle(Localizer.Translate("SchedulerTaskDetailsTitle"));
        builder.SetMessage(task.Name);
        builder.SetNegativeButton(Localizer.Translate("CancelButton"), static (_, _) => { });
        builder.SetPositiveButton(Localizer.Translate("SchedulerRemoveTaskButton"), (_, _) =>
        {
            AppServices.Scheduler.RemoveTask(task.Id);
            ShowScheduler();
        });
        builder.Show();
    }

    // Skips the dialog when the activity is finishing or destroyed, since its window can no longer
    // show one.
    private void ShowSchedulerMessage(string message, Action? after = null)
    {
        if (!IsFinishing && !IsDestroyed) Message(message, after);
    }

    // Attached only on API 35 and above. It pads the root by the combined system-bar and
    // display-cutout insets and returns them unconsumed, so child views still receive them.
    [SupportedOSPlatform("android30.0")]
    private sealed class InsetsListener : Java.Lang.Object, View.IOnApplyWindowInsetsListener
    {
        public WindowInsets? OnApplyWindowInsets(View? view, WindowInsets? insets)
        {
            if (view is null || insets is null) return insets;
            var bars = insets.GetInsets(WindowInsets.Type.SystemBars() | WindowInsets.Type.DisplayCutout())!;
            view.SetPadding(bars.Left, bars.Top, bars.Right, bars.Bottom);
            return insets;
        }
    }

    // None is the field's default before any picker has been launched.
    private enum PickerTarget
    {
        None,
        SourceTree,
        OutputTree,
        Containers,
        OpenOutputTree,
        BrowserOutputTree
    }

    // Holds the create form's values across screen rebuilds and picker round trips; Scheduler
    // selects the scheduled variant that ShowCreateSetup is reopened with.
    private sealed class CreateState
    {
        /// <summary>
        /// Folders, passwords and options of the job being configured; CreateScheduledTask clones
        /// it into a task template.
        /// </summary>
        public AndroidOperation Operation { get; set; } = new();
        public int LayerCount { get; set; }
        /// <summary>
        /// Compared with the master password in ValidateCreateSetup.
        /// </summary>
        public string Confirmation { get; set; } = "";
        public string DestructionConfirmation { get; set; } = "";
        public SizeSetting Padding { get; } = new();
        public SizeSetting SplitSize { get; } = new();
        public bool Scheduler { get; set; }
        public string TaskName { get; set; } = "";
        public ContainerScheduleFrequency Frequency { get; set; }
        /// <summary>
        /// Must be later than the current time when the scheduled task is created.
        /// </summary>
        public DateTimeOffset StartAt { get; set; }

        /// <summary>
        /// Clears the operation secrets and the confirmation texts. Task name, schedule and folders
        /// are kept.
        /// </summary>
        public void ResetSecrets()
        {
            Operation.ClearSecrets();
            Confirmation = "";
            DestructionConfirmation = "";
        }
    }

    private sealed partial class OpenState
    {
        /// <summary>
        /// Replaced as a whole by the document picker or an incoming view intent.
        /// </summary>
        public List<string> ContainerUris { get; set; } = [];
        public string OutputTreeUri { get; set; } = "";
        public string MasterPassword { get; set; } = "";
        public bool Browse { get; set; }
        public List<AndroidLayer> Layers { get; set; } = [];
        /// <summary>
        /// Browse job held while the output folder picker is open for an extraction.
        /// </summary>
        public AndroidOperation? PendingBrowserOperation { get; set; }
        public AndroidBrowseResult? BrowserResult { get; set; }
        /// <summary>
        /// Paths waiting for an output folder; emptied once the extraction is enqueued.
        /// </summary>
        public List<string> PendingBrowserEntryPaths { get; set; } = [];
        /// <summary>
        /// The ordinal comparer keeps paths that differ only in letter case as separate entries.
        /// </summary>
        public HashSet<string> SelectedBrowserEntryPaths { get; } = new(StringComparer.Ordinal);
        public int BrowserPage { get; set; }
    }
}
