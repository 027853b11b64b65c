/*
 * Builds the activity's screens in code and keeps the user's entries in the _create and _open
 * state objects, so a screen can be torn down and redrawn after a picker, a language change or a
 * page turn without losing what was typed. Every screen starts with BeginScreen and adds views to
 * _content, and inputs write back on each change through BoundInput. The create and open screens
 * check their state, hand a job to OperationService.Enqueue, then switch to that job's view.
 * Opening takes two steps: a metadata job runs first, then ShowOpenKeys asks for one key per layer
 * and queues an open or browse job that points back to it. ShowBrowserResult pages through the
 * browse job's saved entries and queues an extraction of the ticked ones, while the scheduler
 * screen lists tasks and moves them to and from a password-protected file.
 */
using System.Globalization;
using System.Text.Json;
using Android.Content;
using Android.Text;
using Android.Widget;

namespace LockBox.Android;

public sealed partial class MainActivity
{
    /// <summary>
    /// Entries per browser page; the paging arithmetic and the EntryN automation ids both count in
    /// steps of this size.
    /// </summary>
    private const int BrowserPageSize = 50;
    /// <summary>
    /// Used to show and to parse the scheduled start and to print scheduler times; it is 16
    /// characters long, which is why the start field is capped at 16.
    /// </summary>
    private const string StartAtFormat = "yyyy-MM-dd HH:mm";
    /// <summary>
    /// Spinner positions index this array, so its order decides which algorithm a position stands
    /// for.
    /// </summary>
    private static readonly string[] Algorithms = ["AES-128-GCM", "AES-256-GCM"];
    /// <summary>
    /// The unit picker stores a position in this array, 0 for B up to 3 for GiB, and ParseSize
    /// receives that index.
    /// </summary>
    private static readonly string[] SizeUnits = ["B", "KiB", "MiB", "GiB"];

    private void ShowWelcome()
    {
        BeginScreen("welcome", "LockBox", Localizer.Translate("WelcomeSubtitle"));
        _content!.AddView(Label(Localizer.Translate("LicenseStatusLine",
            EditionLabels.EditionName(AndroidLicenseManager.Current.Edition)), 15));
        _content.AddView(PrimaryButton(Localizer.Translate("CreateContainerButton"), "CreateButton", (_, _) =>
        {
            // Each entry button starts from new state, so values from an earlier create or open do
            // not carry over.
            _create = new CreateState { LayerCount = 1 };
            ShowCreateSetup(false);
        }));
        _content.AddView(PrimaryButton(Localizer.Translate("OpenContainerButton"), "OpenButton", (_, _) =>
        {
            _open = new OpenState();
            ShowOpenSetup(false);
        }));
        _content.AddView(PrimaryButton(Localizer.Translate("BrowseContainerButton"), "BrowseButton", (_, _) =>
        {
            _open = new OpenState();
            ShowOpenSetup(true);
        }));
        _content.AddView(SecondaryButton(
            Localizer.Translate("SchedulerTitle"),
            "SchedulerButton",
            (_, _) => ShowScheduler()));
        _content.AddView(SecondaryButton(
            Localizer.Translate("AndroidOperationsTitle"),
            "OperationsButton",
            (_, _) => ShowOperations()));
        _content.AddView(SecondaryButton(
            Localizer.Translate("LicenseDialogTitle"),
            "LicenseButton",
            (_, _) => ShowLicense()));
        _content.AddView(SecondaryButton(
            Localizer.Translate("AboutDialogTitle"),
            "AboutButton",
            (_, _) => ShowAbout()));
        _content.AddView(Label(Localizer.Translate("LanguageLabel"), 15));
        var languages = Localizer.Languages;
        var language = Spinner(languages.Select(item => item.NativeName), "LanguagePicker");
        // FindIndex gives -1 when the current code is not in the list, and Math.Max turns that
        // into the first language.
        language.SetSelection(
            Math.Max(0, languages.ToList().FindIndex(item => item.Code == Localizer.CurrentLanguageCode)));
        // LanguageChanged redraws the screen, so the handler only records the choice.
        language.ItemSelected += (_, args) => Localizer.SetLanguage(languages[args.Position].Code);
        _content.AddView(language);
    }

    private void OnLanguageChanged(object? sender, EventArgs args) => RunOnUiThread(() =>
    {
        // Posted to the UI thread because views may only be changed there; screens other than the
        // welcome screen pick up the new language the next time they are drawn.
        if (_screen == "welcome") ShowWelcome();
    });

    // Scheduler mode edits a task template instead of starting a job; folders and the layer setup
    // live in _create, so a redraw after a picker keeps them.
    private void ShowCreateSetup(bool scheduler)
    {
        _create.Scheduler = scheduler;
        var operation = _create.Operation;
        BeginScreen("create", Localizer.Translate(scheduler ? "SchedulerNewTaskButton" : "CreateContainerButton"));
        if (scheduler)
        {
            // Only the first scheduler visit sets a start, one hour from now; later redraws keep
            // what is already in _create.
            if (_create.StartAt == default) _create.StartAt = DateTimeOffset.Now.AddHours(1);
            BoundInput(
                Localizer.Translate("SchedulerTaskNameLabel"),
                "TaskNameTextBox",
                false,
                200,
                _create.TaskName,
                value => _create.TaskName = value);
            var frequency = Spinner(
                Enum.GetNames<ContainerScheduleFrequency>()
                    .Select(name => Localizer.Translate("SchedulerFrequency" + name)),
                "FrequencyPicker");
            // The spinner position is cast straight to the enum, so the translated names must stay
            // in the enum's value order starting at zero.
            frequency.SetSelection((int)_create.Frequency);
            frequency.ItemSelected += (_, args) => _create.Frequency = (ContainerScheduleFrequency)args.Position;
            _content!.AddView(frequency);
            BoundInput(
                Localizer.Translate("SchedulerStartLabel", StartAtFormat),
                "StartAtTextBox",
                false,
                16,
                _create.StartAt.ToString(StartAtFormat, CultureInfo.InvariantCulture),
                value =>
                {
                    // A value that does not match the format exactly, such as a half-typed date,
                    // is ignored and the last good StartAt stays; times are read as local time.
                    if (DateTimeOffset.TryParseExact(
                        value,
                        StartAtFormat,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeLocal,
                        out var start))
                        _create.StartAt = start;
                });
        }
        AddFolderRow("SourceFolderLabel", operation.SourceTreeUri, "SourceFolderButton", PickerTarget.SourceTree);
        AddFolderRow("OutputFolderLabel", operation.OutputTreeUri, "OutputFolderButton", PickerTarget.OutputTree);
        BoundInput(
            Localizer.Translate("MasterPasswordLabel"),
            "MasterPasswordTextBox",
            true,
            512,
            operation.MasterPassword,
            value => operation.MasterPassword = value);
        BoundInput(
            Localizer.Translate("ConfirmPasswordLabel"),
            "MasterPasswordConfirmTextBox",
            true,
            512,
            _create.Confirmation,
            value => _create.Confirmation = value);
        BoundInput(
            Localizer.Translate("ContainerDestructionPasswordLabel"),
            "DestructionPasswordTextBox",
            true,
            512,
            operation.DestructionPassword ?? "",
            value => operation.DestructionPassword = value);
        BoundInput(
            Localizer.Translate("ConfirmPasswordLabel"),
            "DestructionPasswordConfirmTextBox",
            true,
            512,
            _create.DestructionConfirmation,
            value => _create.DestructionConfirmation = value);

        // The highest layer count allowed depends on the current license edition.
        var maximum = ContainerEngine.MaxLayers(AndroidLicenseManager.Current.Edition);
        var layerCount = Input(Localizer.Translate("LayerCountLabel"), "LayerCountTextBox", false, 3);
        layerCount.Text = _create.LayerCount.ToString(CultureInfo.InvariantCulture);
        AddEditionHelp(layerCount, "LayerCountHelpButton", "LayerCountEditionHelp");
        _content!.AddView(SecondaryButton(
            Localizer.Translate("ApplyLayerCountButton"),
            "LayerCountApplyButton",
            (_, _) =>
            {
                try
                {
                    // A valid count is stored and the screen redrawn so the loop below adds or
                    // drops layer rows; an invalid one only shows the error and the count stays as
                    // it was.
                    _create.LayerCount = ParseLayerCount(layerCount.Text ?? "", maximum);
                    ShowCreateSetup(scheduler);
                }
                catch (Exception exception) { Message(exception.Message); }
            }));
        // Brings the layer list to the applied count while keeping entries already filled in:
        // going from 1 to 3 adds layers with Index 2 and 3.
        while (operation.Layers.Count < _create.LayerCount)
            operation.Layers.Add(new AndroidLayer { Index = operation.Layers.Count + 1 });
        // Extra layers are cut from the end: going from 3 to 1 removes two entries starting at
        // position 1, so layer 1 and its key stay.
        if (operation.Layers.Count > _create.LayerCount)
            operation.Layers.RemoveRange(_create.LayerCount, operation.Layers.Count - _create.LayerCount);
        foreach (var layer in operation.Layers)
        {
            _content.AddView(Label(Localizer.Translate("LayerLabel", layer.Index), 15));
            var algorithm = Spinner(Algorithms, "LayerAlgorithm" + layer.Index);
            // An AlgorithmId not in the list gives -1, which shows the first algorithm.
            algorithm.SetSelection(Math.Max(0, Array.IndexOf(Algorithms, layer.AlgorithmId)));
            algorithm.ItemSelected += (_, args) => layer.AlgorithmId = Algorithms[args.Position];
            _content.AddView(algorithm);
            BoundInput(
                Localizer.Translate("LayerKeyLabel", layer.Index),
                "LayerKey" + layer.Index,
                true,
                512,
                layer.Key,
                value => layer.Key = value);
        }

        var compression = Check(
            Localizer.Translate("CompressionLabel"),
            "CompressionCheckBox",
            operation.CompressionEnabled);
        compression.CheckedChange += (_, args) => operation.CompressionEnabled = args.IsChecked;
        _content.AddView(compression);
        // Padding and split size are kept as typed text plus unit index and only turned into bytes
        // when the job is saved or started.
        SizeRow("PaddingLabel", "Padding", _create.Padding);
        SizeRow("SplitSizeLabel", "SplitSize", _create.SplitSize);
        BoundInput(
            Localizer.Translate("OutputNameLabel"),
            "OutputNameTextBox",
            false,
            160,
            operation.OutputName,
            value => operation.OutputName = value);
        var deleteSource = Check(
            Localizer.Translate("DeleteSourceLabel"),
            "DeleteSourceCheckBox",
            operation.DeleteSourceAfterSuccess);
        deleteSource.CheckedChange += (_, args) => operation.DeleteSourceAfterSuccess = args.IsChecked;
        _content.AddView(deleteSource);

        _content.AddView(PrimaryButton(
            Localizer.Translate(scheduler ? "SchedulerSaveTaskButton" : "CreateContainerButton"),
            "CreateStartButton",
            (_, _) =>
            {
                try
                {
                    // The count is read again from the field: if it was edited but not applied,
                    // the layer list no longer matches and the check below stops with
                    // ErrorApplyLayerCount.
                    _create.LayerCount = ParseLayerCount(layerCount.Text ?? "", maximum);
                    // Sizes are converted here, so a bad number stops the start before anything is
                    // queued or saved.
                    operation.PaddingBytes = ParseSize(_create.Padding.Text, _create.Padding.Unit);
                    operation.SplitPartSizeBytes = ParseSize(_create.SplitSize.Text, _create.SplitSize.Unit);
                    ValidateCreateSetup(_create.DestructionConfirmation);
                    if (operation.Layers.Count != _create.LayerCount)
                        throw new InvalidOperationException(Localizer.Translate("ErrorApplyLayerCount"));
                    foreach (var layer in operation.Layers)
                        ValidateSecret(
                            layer.Key,
                            Localizer.Translate("ErrorEnterLayerKey", layer.Index),
                            Localizer.Translate("LayerKeyLabel", layer.Index));
                    if (string.IsNullOrWhiteSpace(operation.OutputName))
                        throw new InvalidOperationException(Localizer.Translate("ErrorEnterOutputName"));
                    // The edition is taken at submit time, so a job or task carries the edition in
                    // force when it was made.
                    operation.LicenseEdition = AndroidLicenseManager.Current.Edition;
                    // A scheduler task is saved instead of queued, and no job is cloned for it.
                    if (scheduler)
                    {
                        CreateScheduledTask();
                        return;
                    }
                    // The queued job comes from CloneOperation and is then given a new Id and the
                    // Create kind; any failure above lands in the catch, which shows the message
                    // and leaves the form as typed.
                    var job = CloneOperation(operation);
                    job.Id = Guid.NewGuid();
                    job.Kind = AndroidOperationKind.Create;
                    var id = OperationService.Enqueue(this, job);
                    _create.ResetSecrets();
                    ShowOperation(id);
                }
                catch (Exception exception) { Message(exception.Message); }
            }));
        _content.AddView(SecondaryButton(Localizer.Translate("BackButton"), "CreateBackButton", (_, _) =>
        {
            if (scheduler) ShowScheduler(); else ShowWelcome();
        }));
    }

    private void AddFolderRow(string labelKey, string uri, string automationId, PickerTarget target)
    {
        // An empty or blank URI shows the not-chosen text instead of a path.
        _content!.AddView(Label(Localizer.Translate(labelKey) + ": " +
            (string.IsNullOrWhiteSpace(uri) ? Localizer.Translate("NotChosenLabel") : DisplayUri(uri)), 15));
        _content.AddView(SecondaryButton(
            Localizer.Translate("ChooseFolderButton"),
            automationId,
            (_, _) => PickTree(target)));
    }

    private void SizeRow(string labelKey, string automationId, SizeSetting size)
    {
        BoundInput(
            Localizer.Translate(labelKey),
            automationId + "TextBox",
            false,
            20,
            size.Text,
            value => size.Text = value);
        // Each size gets a text box and a unit picker whose ids share one prefix, for example
        // PaddingTextBox and PaddingUnitPicker.
        var unit = Spinner(SizeUnits, automationId + "UnitPicker");
        unit.SetSelection(size.Unit);
        unit.ItemSelected += (_, args) => size.Unit = args.Position;
        _content!.AddView(unit);
    }

    // Adds an input whose every change is written back at once, so redraws keep what was typed.
    private EditText BoundInput(
        string label,
        string automationId,
        bool password,
        int maxLength,
        string value,
        Action<string> changed)
    {
        var input = Input(label, automationId, password, maxLength);
        // The text is filled in before the handler is attached, so setting it does not call
        // changed.
        input.Text = value;
        input.TextChanged += (_, _) => changed(input.Text ?? "");
        _content!.AddView(input);
        return input;
    }

    private EditText Input(string label, string automationId, bool password, int maxLength)
    {
        var input = new EditText(this) { Hint = label, TextSize = 15 };
        input.ContentDescription = automationId;
        input.LayoutParameters = FullWidth();
        input.SetSingleLine(true);
        // Password fields mask what is typed; every field is single-line text.
        input.InputType = password ? InputTypes.ClassText | InputTypes.TextVariationPassword : InputTypes.ClassText;
        // The length filter stops typing past maxLength characters, for example 512 for passwords
        // and keys.
        input.SetFilters([new InputFilterLengthFilter(maxLength)]);
        return input;
    }

    private void ShowOpenSetup(bool browse)
    {
        // Opening and browsing share this screen and the same OpenState; only the Browse flag and
        // the titles differ.
        _open.Browse = browse;
        BeginScreen("open", Localizer.Translate(browse ? "BrowseContainerButton" : "OpenContainerButton"));
        // Every chosen container file is listed, joined with commas.
        _content!.AddView(Label(Localizer.Translate("ContainerFilesLabel") + ": " + (_open.ContainerUris.Count == 0
            ? Localizer.Translate("NotChosenLabel")
            : string.Join(", ", _open.ContainerUris.Select(DisplayUri))), 15));
        _content.AddView(SecondaryButton(
            Localizer.Translate("ChooseContainerButton"),
            "ContainerFilesButton",
            (_, _) => PickContainers()));
        AddOpenInputs();
        _content.AddView(PrimaryButton(
            Localizer.Translate("ReadMetadataButton"),
            "ReadMetadataButton",
            (_, _) => StartReadMetadata()));
        _content.AddView(SecondaryButton(Localizer.Translate("BackButton"), "OpenBackButton", (_, _) => ShowWelcome()));
    }

    // The keys screen asks for these again: reached from the jobs list after a restart or another
    // read, the open screen's memory no longer holds them.
    private void AddOpenInputs()
    {
        // Browsing picks its output folder later on the browser screen, so only opening asks for
        // it here.
        if (!_open.Browse)
            AddFolderRow(
                "OutputFolderLabel",
                _open.OutputTreeUri,
                "OpenOutputFolderButton",
                PickerTarget.OpenOutputTree);
        BoundInput(
            Localizer.Translate("MasterPasswordLabel"),
            "OpenMasterPasswordTextBox",
            true,
            512,
            _open.MasterPassword,
            value => _open.MasterPassword = value);
    }

    // Both the open screen and the keys screen refuse to queue a job without these.
    private void ValidateOpenInputs()
    {
        // Browse jobs skip the folder check because nothing goes to a user folder until an
        // extraction is started from the browser screen.
        if (!_open.Browse && string.IsNullOrWhiteSpace(_open.OutputTreeUri))
            throw new InvalidOperationException(Localizer.Translate("ErrorChooseOutputFolder"));
        ValidateSecret(
            _open.MasterPassword,
            Localizer.Translate("ErrorEnterMasterPassword"),
            Localizer.Translate("MasterPasswordLabel"));
    }

    // The metadata job found the layers; one key is asked per layer, then the open or browse job
    // works on the metadata job's copy of the container.
    private void ShowOpenKeys(AndroidOperation metadataOperation)
    {
        // Reads the metadata.json that the metadata job wrote into its cache folder.
        var metadata = JsonSerializer.Deserialize<ContainerMetadata>(
            File.ReadAllText(metadataOperation.MetadataPath!))!;
        // The layer list is rebuilt only when its size differs from the container's, so coming
        // back to this screen for the same container keeps the keys already typed.
        if (_open.Layers.Count != metadata.Layers.Count)
            _open.Layers = metadata.Layers
                .Select(layer => new AndroidLayer { Index = layer.Index, AlgorithmId = layer.AlgorithmId })
                .ToList();
        BeginScreen("keys", Localizer.Translate("LayerKeysTitle"));
        AddOpenInputs();
        // Rows are shown in layer Index order, whatever order the list holds.
        foreach (var layer in _open.Layers.OrderBy(layer => layer.Index))
        {
            _content!.AddView(Label(Localizer.Translate("LayerLabel", layer.Index) + ": " + layer.AlgorithmId, 15));
            BoundInput(
                Localizer.Translate("LayerKeyLabel", layer.Index),
                "OpenLayerKey" + layer.Index,
                true,
                512,
                layer.Key,
                value => layer.Key = value);
        }
        _content!.AddView(PrimaryButton(
            Localizer.Translate(_open.Browse ? "BrowseContainerButton" : "OpenContainerButton"),
            "OpenStartButton",
            (_, _) =>
            {
                try
                {
                    ValidateOpenInputs();
                    foreach (var layer in _open.Layers)
                        ValidateSecret(
                            layer.Key,
                            Localizer.Translate("ErrorEnterLayerKey", layer.Index),
                            Localizer.Translate("LayerKeyLabel", layer.Index));
                    // ParentOperationId ties the new job to the metadata job, whose copied
                    // container files it decrypts.
                    var id = OperationService.Enqueue(this, new AndroidOperation
                    {
                        Kind = _open.Browse ? AndroidOperationKind.Browse : AndroidOperationKind.Open,
                        ParentOperationId = metadataOperation.Id,
                        MasterPassword = _open.MasterPassword,
                        Layers = _open.Layers.Select(layer => layer.Copy()).ToList(),
                        OutputTreeUri = _open.OutputTreeUri,
                        LicenseEdition = AndroidLicenseManager.Current.Edition
                    });
                    // A new browse starts on the first page with nothing ticked.
                    _open.SelectedBrowserEntryPaths.Clear();
                    _open.BrowserPage = 0;
                    ShowOperation(id);
                }
                catch (Exception exception) { Message(exception.Message); }
            }));
        _content.AddView(SecondaryButton(Localizer.Translate("BackButton"), "KeysBackButton", (_, _) => ShowWelcome()));
    }

    private void ShowBrowserResult(AndroidOperation browseOperation)
    {
        // The session file is read only for a different browse job or when nothing is loaded, so
        // page turns and redraws reuse the parsed result.
        if (_open.PendingBrowserOperation?.Id != browseOperation.Id || _open.BrowserResult is null)
        {
            _open.BrowserResult = JsonSerializer.Deserialize<AndroidBrowseResult>(
                File.ReadAllText(browseOperation.BrowserSessionPath!))!;
            _open.PendingBrowserOperation = browseOperation;
        }
        var items = _open.BrowserResult.Items;
        // Ceiling division with at least one page: 120 entries give (120 + 49) / 50 = 3 pages, and
        // 0 entries still give 1.
        var pages = Math.Max(1, (items.Count + BrowserPageSize - 1) / BrowserPageSize);
        // Clamped so a page number kept from a longer result never points past the last page.
        _open.BrowserPage = Math.Clamp(_open.BrowserPage, 0, pages - 1);
        BeginScreen("browser", Localizer.Translate("BrowseContainerButton"),
            Localizer.Translate("BrowserPageLabel", _open.BrowserPage + 1, pages));
        // Counts on from the entries before this page, so on the second page the first box is
        // Entry51.
        var number = _open.BrowserPage * BrowserPageSize;
        foreach (var item in items.Skip(number).Take(BrowserPageSize))
        {
            var text = item.IsDirectory
                ? item.Path + "/"
                : item.Path + " (" + item.Size.ToString(CultureInfo.CurrentCulture) + " B)";
            var check = Check(text, "Entry" + ++number, _open.SelectedBrowserEntryPaths.Contains(item.Path));
            check.CheckedChange += (_, args) =>
            {
                // Ticks are kept by path in OpenState, not in the views, so they survive page
                // turns and are checked again when a page is redrawn.
                if (args.IsChecked) _open.SelectedBrowserEntryPaths.Add(item.Path);
                else _open.SelectedBrowserEntryPaths.Remove(item.Path);
            };
            _content!.AddView(check);
        }
        if (_open.BrowserPage > 0)
            _content!.AddView(SecondaryButton(
                Localizer.Translate("PreviousPageButton"),
                "BrowserPreviousButton",
                (_, _) =>
                {
                    _open.BrowserPage--;
                    ShowBrowserResult(browseOperation);
                }));
        if (_open.BrowserPage < pages - 1)
            _content!.AddView(SecondaryButton(Localizer.Translate("NextButton"), "BrowserNextButton", (_, _) =>
            {
                _open.BrowserPage++;
                ShowBrowserResult(browseOperation);
            }));
        AddFolderRow(
            "OutputFolderLabel",
            _open.OutputTreeUri,
            "BrowserOutputFolderButton",
            PickerTarget.BrowserOutputTree);
        _content!.AddView(PrimaryButton(Localizer.Translate("BrowseExtractSelectedButton"), "BrowserExtractButton",
            (_, _) => StartBrowserExtraction(browseOperation, _open.SelectedBrowserEntryPaths.ToList())));
        _content.AddView(SecondaryButton(
            Localizer.Translate("BackButton"),
            "BrowserBackButton",
            (_, _) => ShowWelcome()));
    }

    private void ShowOperations()
    {
        BeginScreen("operations", Localizer.Translate("AndroidOperationsTitle"));
        // number gives each row and its cancel button matching automation ids, and stays 0 when
        // there are no jobs.
        var number = 0;
        foreach (var operation in AppServices.Operations.All())
        {
            number++;
            _content!.AddView(SecondaryButton(
                OperationKindName(operation.Kind) + " · " + OperationStatusName(operation.Status) + " · " +
                operation.CreatedAt.ToString("g", CultureInfo.CurrentCulture),
                "Operation" + number,
                (_, _) => ShowOperation(operation.Id)));
            // Only jobs that have not ended get a cancel button; the list is redrawn afterwards to
            // show the new status.
            if (operation.Status is AndroidOperationStatus.Queued or AndroidOperationStatus.Running)
                _content.AddView(SecondaryButton(
                    Localizer.Translate("CancelButton"),
                    "OperationCancel" + number,
                    (_, _) =>
                    {
                        OperationService.Cancel(this, operation.Id);
                        ShowOperations();
                    }));
        }
        if (number == 0) _content!.AddView(Label(Localizer.Translate("NoOperationsLabel"), 15));
        _content!.AddView(SecondaryButton(
            Localizer.Translate("BackButton"),
            "OperationsBackButton",
            (_, _) => ShowWelcome()));
    }

    private void ShowScheduler()
    {
        BeginScreen("scheduler", Localizer.Translate("SchedulerTitle"));
        if (!AppServices.Scheduler.CanUseExactAlarms())
            _content!.AddView(Label(Localizer.Translate("AndroidExactAlarmWarning"), 14));
        _content!.AddView(PrimaryButton(
            Localizer.Translate("SchedulerNewTaskButton"),
            "SchedulerNewTaskButton",
            (_, _) =>
            {
                // A new task starts from empty create state with scheduler mode on.
                _create = new CreateState { LayerCount = 1, Scheduler = true };
                ShowCreateSetup(true);
            }));
        var number = 0;
        foreach (var task in AppServices.Scheduler.Tasks())
        {
            number++;
            _content.AddView(Label(string.Join("\n", new[]
            {
                task.Name + " · " + Localizer.Translate("SchedulerFrequency" + task.Frequency),
                Localizer.Translate("SchedulerNextRunLabel", FormatTime(task.NextRunAt)),
                Localizer.Translate("SchedulerLastSuccessLabel", FormatTime(task.LastSuccessAt)),
                Localizer.Translate("SchedulerLastFailureLabel", FormatTime(task.LastFailureAt), task.LastError ?? ""),
                Localizer.Translate("SchedulerSkippedRunsLabel", task.SkippedRuns)
            }), 15));
            _content.AddView(SecondaryButton(
                Localizer.Translate("SchedulerRemoveTaskButton"),
                "SchedulerRemoveTask" + number,
                (_, _) => ConfirmRemoveTask(task)));
        }
        if (number == 0) _content.AddView(Label(Localizer.Translate("NoSchedulerTasksLabel"), 15));
        // The exchange password is held only until an import or export finishes, and both of those
        // empty it afterwards.
        BoundInput(Localizer.Translate("SchedulerExchangePasswordLabel"), "SchedulerExchangePasswordTextBox", true, 512,
            _schedulerExchangePassword, value => _schedulerExchangePassword = value);
        _content.AddView(SecondaryButton(
            Localizer.Translate("SchedulerExportButton"),
            "SchedulerExportButton",
            (_, _) => PickExchangeFile(
                new Intent(Intent.ActionCreateDocument)
                    .SetType("application/json")
                    .PutExtra(Intent.ExtraTitle, "lockbox-tasks.json"),
                PickExportRequest)));
        _content.AddView(SecondaryButton(
            Localizer.Translate("SchedulerImportButton"),
            "SchedulerImportButton",
            (_, _) => PickExchangeFile(new Intent(Intent.ActionOpenDocument).SetType("*/*"), PickImportRequest)));
        _content.AddView(SecondaryButton(
            Localizer.Translate("BackButton"),
            "SchedulerBackButton",
            (_, _) => ShowWelcome()));
    }

    private static string FormatTime(DateTimeOffset? value)
        => value?.ToLocalTime().ToString(StartAtFormat, CultureInfo.InvariantCulture) ?? "—";

    // The exchange password is checked before the picker opens, so a file is never written or
    // read without one.
    private void PickExchangeFile(Intent intent, int requestCode)
    {
        try
        {
            ValidateSecret(
                _schedulerExchangePassword,
                Localizer.Translate("ErrorEnterExchangePassword"),
                Localizer.Translate("SchedulerExchangePasswordLabel"));
            // CategoryOpenable limits the picker to documents that can be opened as streams.
            StartActivityForResult(intent.AddCategory(Intent.CategoryOpenable), requestCode);
        }
        catch (Exception exception) { Message(exception.Message); }
    }

    private void ImportSchedulerFile(global::Android.Net.Uri uri)
    {
        try
        {
            // A null stream from the resolver becomes the generic error, shown like any other
            // failure.
            using var input = ContentResolver!.OpenInputStream(uri)
                ?? throw new IOException(Localizer.Translate("ErrorMessageGeneric"));
            var count = AppServices.Scheduler.ImportTasks(input, _schedulerExchangePassword, MaxSchedulerExchangeBytes);
            ShowSchedulerMessage(Localizer.Translate("SchedulerImportedMessage", count), ShowScheduler);
        }
        catch (Exception exception) { ShowSchedulerMessage(exception.Message); }
        finally { _schedulerExchangePassword = ""; }
    }

    private void ExportSchedulerFile(global::Android.Net.Uri uri)
    {
        try
        {
            // Mode rwt truncates an existing file, so an export replaces its whole contents; the
            // using block closes the stream before the success message is shown.
            using (var output = ContentResolver!.OpenOutputStream(uri, "rwt")
                ?? throw new IOException(Localizer.Translate("ErrorMessageGeneric")))
                AppServices.Scheduler.ExportTasks(output, _schedulerExchangePassword);
            ShowSchedulerMessage(Localizer.Translate("SchedulerExportedMessage"), ShowScheduler);
        }
        catch (Exception exception) { ShowSchedulerMessage(exception.Message); }
        finally { _schedulerExchangePassword = ""; }
    }

    private sealed partial class OpenState
    {
        /// <summary>Wipes the passwords and keys and forgets the browse session.</summary>
        public void Clear()
        {
            // Keys are blanked on each layer object before the list is emptied, since screen
            // handlers may still hold those objects.
            MasterPassword = "";
            foreach (var layer in Layers) layer.Key = "";
            Layers.Clear();
            BrowserResult = null;
            PendingBrowserOperation = null;
            PendingBrowserEntryPaths.Clear();
            SelectedBrowserEntryPaths.Clear();
        }
    }

    /// <summary>A size as typed on the create screen: the number and the index of its unit.</summary>
    private sealed class SizeSetting
    {
        public string Text { get; set; } = "0";
        public int Unit { get; set; }
    }
}
