/*
 * Runs a WiX bootstrapper application whose setup window lives on its own STA thread, while engine
 * callbacks arrive on other threads. Run reads install or uninstall and silent mode from the
 * launch command, starts the UI thread and blocks until the window's message loop ends, then quits
 * the engine with the stored exit code. Creating the form's handle starts Detect. The detect,
 * plan, apply-begin, progress and apply-complete callbacks are posted to the form, which drives
 * the next step by calling DoPlan and DoApply on the bootstrapper. The two classes share the exit
 * code and a cancel flag, and the static Strings table supplies English or Russian text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using WixToolset.BootstrapperApplicationApi;

namespace EviPlayerBA;

internal static class Program
{
    /// <summary>
    /// The setup result is reported through engine.Quit in Run, not through this return value.
    /// </summary>
    private static int Main()
    {
        ManagedBootstrapperApplication.Run(new SetupBootstrapper());
        return 0;
    }
}

public sealed class SetupBootstrapper : BootstrapperApplication
{
    /// <summary>
    /// Captured in OnCreate and dereferenced in Run, so OnCreate must run first.
    /// </summary>
    private IBootstrapperCommand? _command;
    private LaunchAction _action = LaunchAction.Install;
    private SetupForm? _form;
    /// <summary>
    /// Passed to engine.Quit. It stays 0 unless the form records a status through SetExitCode, for
    /// example when the user closes before applying.
    /// </summary>
    private int _exitCode;
    /// <summary>
    /// Written by the UI thread and read by the engine's progress callback on another thread, hence
    /// volatile.
    /// </summary>
    private volatile bool _cancel;
    private bool _silent;

    protected override void OnCreate(CreateEventArgs args)
    {
        base.OnCreate(args);
        _command = args.Command;
    }

    protected override void Run()
    {
        // Only Uninstall is kept; every other command action, such as Repair, starts as Install.
        _action = _command!.Action == LaunchAction.Uninstall ? LaunchAction.Uninstall : LaunchAction.Install;
        // Any display other than Full or Passive counts as silent. A Passive run therefore still
        // shows the window and waits for a click unless it uninstalls.
        _silent = _command.Display != Display.Full && _command.Display != Display.Passive;

        // Windows Forms needs a single-threaded apartment, so the window gets its own STA thread.
        // Join keeps Run blocked until the message loop ends, by which time the exit code is
        // final.
        var ui = new Thread(RunUi) { Name = "EviSetupUI" };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ui.Join();
        engine.Quit(_exitCode);
    }

    private void RunUi()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        _form = new SetupForm(this, _action, _silent);
        // Subscribed before the handle exists so that OnHandleCreated, triggered by the next line,
        // starts detection.
        _form.HandleReady += () => engine.Detect();
        _ = _form.Handle; // force handle creation so BeginInvoke works before Detect completes
        Application.Run(_form);
    }

    /// <summary>
    /// Records the action and starts planning; OnPlanComplete later passes the result to the form.
    /// </summary>
    internal void DoPlan(LaunchAction action)
    {
        _action = action;
        engine.Plan(action);
    }

    /// <summary>
    /// The form's window handle becomes the parent for any windows the engine shows during apply.
    /// </summary>
    internal void DoApply(IntPtr hwnd) => engine.Apply(hwnd);

    internal void RequestCancel() => _cancel = true;

    internal void SetExitCode(int code) => _exitCode = code;

    /// <summary>
    /// Reads whether the bundle is already installed and passes that, with the detect status, to
    /// the form. The form then shows the maintenance screen, shows the ready screen, or starts work
    /// at once.
    /// </summary>
    protected override void OnDetectComplete(DetectCompleteEventArgs args)
    {
        bool installed = false;
        try
        {
            // A failed variable lookup leaves installed false, so setup behaves as a fresh
            // install.
            installed = engine.GetVariableNumeric("WixBundleInstalled") != 0;
        }
        catch (Exception)
        {
        }

        UiInvoke(() => _form!.HandleDetectComplete(args.Status, installed));
    }

    protected override void OnPlanComplete(PlanCompleteEventArgs args)
    {
        UiInvoke(() => _form!.HandlePlanComplete(args.Status));
    }

    protected override void OnApplyBegin(ApplyBeginEventArgs args)
    {
        UiInvoke(() => _form!.HandleApplyBegin());
    }

    protected override void OnProgress(ProgressEventArgs args)
    {
        // Set synchronously on the engine's thread before the UI update is posted, so a cancel
        // request takes effect at the next progress report however slow the UI is.
        args.Cancel = _cancel;
        UiInvoke(() => _form!.HandleProgress(args.OverallPercentage));
    }

    protected override void OnApplyComplete(ApplyCompleteEventArgs args)
    {
        UiInvoke(() => _form!.HandleApplyComplete(args.Status));
    }

    /// <summary>
    /// Errors are only written to the engine log here; the form reacts to failure only through the
    /// status codes in the complete callbacks.
    /// </summary>
    protected override void OnError(ErrorEventArgs args)
    {
        engine.Log(LogLevel.Error, "[EviSetupBA] error " + args.ErrorCode + ": " + args.ErrorMessage);
    }

    /// <summary>
    /// Posts the action to the form's thread without waiting, so engine callbacks never block on
    /// the UI. Calls are dropped before the form or its handle exists and after disposal. An
    /// exception from BeginInvoke, such as from a race with the window closing, is swallowed.
    /// </summary>
    private void UiInvoke(Action action)
    {
        var form = _form;
        if (form is null)
        {
            return;
        }

        try
        {
            if (form.IsHandleCreated && !form.IsDisposed)
            {
                form.BeginInvoke(action);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// HRESULT convention: zero and positive values mean success, negative values mean failure.
    /// </summary>
    internal static bool Succeeded(int hr) => hr >= 0;
}

internal sealed class SetupForm : Form
{
    /// <summary>
    /// Ready waits for a button, Working covers plan and apply, and Done shows the result.
    /// ApplyStrings, the click handlers and OnFormClosing all branch on it.
    /// </summary>
    private enum UiState
    {
        Ready,
        Working,
        Done,
    }

    private readonly SetupBootstrapper _ba;
    private readonly bool _silent;
    private LaunchAction _action;
    private UiState _state = UiState.Ready;
    /// <summary>
    /// True only for an interactive Install launch when the bundle is already installed. It turns
    /// the ready screen into a Repair and Remove choice.
    /// </summary>
    private bool _maintenance;

    // Controls
    private Label _title = null!;
    private Label _subtitle = null!;
    private Label _langLabel = null!;
    private ComboBox _langCombo = null!;
    private Label _status = null!;
    private Label _pathLabel = null!;
    private Label _pathValue = null!;
    private Label _tlsNote = null!;
    private ProgressBar _progress = null!;
    private Button _primary = null!;
    private Button _secondary = null!;
    private Button _tertiary = null!;

    /// <summary>
    /// Raised from OnHandleCreated so detection starts only once BeginInvoke can target this
    /// window.
    /// </summary>
    public event Action? HandleReady;

    public SetupForm(SetupBootstrapper ba, LaunchAction action, bool silent)
    {
        _ba = ba;
        _action = action;
        _silent = silent;

        BuildUi();
        ApplyStrings();
    }

    /// <summary>
    /// In silent mode every request to show the window becomes a hide. The form still runs the
    /// message loop that receives engine callbacks.
    /// </summary>
    protected override void SetVisibleCore(bool value) => base.SetVisibleCore(_silent ? false : value);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        HandleReady?.Invoke();
    }

    /// <summary>
    /// The close box is refused while work runs, so Run does not quit the engine in the middle of
    /// apply; Cancel stops the work instead. A silent run closes itself once its work completes.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The |= keeps any cancel already set before this point instead of overwriting it.
        e.Cancel |= _state == UiState.Working && !_silent;
        base.OnFormClosing(e);
    }

    private void BuildUi()
    {
        AutoScaleMode = AutoScaleMode.Font;
        Font = new Font("Segoe UI", 9f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = !_silent;
        StartPosition = FormStartPosition.CenterScreen;
        // The absolute control locations below assume this client size and the 84-pixel header.
        ClientSize = new Size(580, 360);
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
            // Icon is cosmetic; never fail startup over it.
        }

        var header = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Color.FromArgb(33, 37, 43) };
        _title = new Label { AutoSize = true, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 18f, FontStyle.Bold), Location = new Point(24, 14) };
        _subtitle = new Label { AutoSize = true, ForeColor = Color.FromArgb(180, 188, 200), Font = new Font("Segoe UI", 10f), Location = new Point(26, 52) };
        header.Controls.Add(_title);
        header.Controls.Add(_subtitle);

        _langLabel = new Label { AutoSize = true, Location = new Point(24, 108) };
        _langCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(120, 104), Width = 180 };
        _langCombo.Items.AddRange(new object[] { "English", "Русский" });
        // The index must match the item order above: index 1 is Ru and anything else is En.
        _langCombo.SelectedIndex = Strings.Current == Lang.Ru ? 1 : 0;
        _langCombo.SelectedIndexChanged += OnLanguageChanged;

        _status = new Label { AutoSize = false, Location = new Point(24, 150), Size = new Size(530, 24), Font = new Font("Segoe UI", 10f) };
        _pathLabel = new Label { AutoSize = true, Location = new Point(24, 188) };
        _pathValue = new Label { AutoSize = false, Location = new Point(24, 210), Size = new Size(530, 22), ForeColor = Color.FromArgb(70, 70, 70) };
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // Display only: the path is built from Program Files here and is never passed to the
        // engine.
        _pathValue.Text = System.IO.Path.Combine(programFiles, "EVI Player");
        _tlsNote = new Label { AutoSize = false, Location = new Point(24, 240), Size = new Size(530, 48), ForeColor = Color.FromArgb(150, 90, 0), Font = new Font("Segoe UI", 8.5f) };

        _progress = new ProgressBar { Location = new Point(24, 296), Size = new Size(530, 18), Style = ProgressBarStyle.Continuous, Minimum = 0, Maximum = 100, Visible = false };
        // Holds the Remove choice on the maintenance screen; it stays hidden and disabled until
        // detection succeeds.
        _tertiary = new Button { Location = new Point(270, 322), Size = new Size(92, 28), Visible = false, Enabled = false };
        _tertiary.Click += OnTertiaryClick;
        // Disabled until HandleDetectComplete enables it, so no plan can start before detection
        // finishes.
        _primary = new Button { Location = new Point(366, 322), Size = new Size(92, 28), Enabled = false };
        _primary.Click += OnPrimaryClick;
        _secondary = new Button { Location = new Point(462, 322), Size = new Size(92, 28) };
        _secondary.Click += OnSecondaryClick;

        Controls.Add(_progress);
        Controls.Add(_tlsNote);
        Controls.Add(_pathValue);
        Controls.Add(_pathLabel);
        Controls.Add(_status);
        Controls.Add(_langCombo);
        Controls.Add(_langLabel);
        Controls.Add(_tertiary);
        Controls.Add(_primary);
        Controls.Add(_secondary);
        Controls.Add(header);

        // Enter triggers the primary button, and OnPrimaryClick ignores it outside Ready.
        AcceptButton = _primary;
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Strings.Current is process-wide, so the change affects every later T lookup.
        Strings.Current = _langCombo.SelectedIndex == 1 ? Lang.Ru : Lang.En;
        ApplyStrings();
    }

    /// <summary>
    /// Refreshes the fixed captions and, based on _state and _maintenance, the status line and
    /// buttons; it runs after every language or state change. In Done it leaves _status alone
    /// because HandleApplyComplete wrote it, and the language combo is disabled by then.
    /// </summary>
    private void ApplyStrings()
    {
        Text = Strings.T("window");
        _title.Text = Strings.T("title");
        _subtitle.Text = Strings.T("subtitle");
        _langLabel.Text = Strings.T("language");
        _pathLabel.Text = Strings.T("installPath");
        _tlsNote.Text = Strings.T("tlsNote");

        switch (_state)
        {
            case UiState.Ready:
                if (_maintenance)
                {
                    _status.Text = Strings.T("readyMaintenance");
                    _primary.Text = Strings.T("repair");
                    _primary.Visible = true;
                    _tertiary.Text = Strings.T("remove");
                    _tertiary.Visible = true;
                }
                else
                {
                    bool removing = _action == LaunchAction.Uninstall;
                    _status.Text = Strings.T(removing ? "readyRemove" : "readyInstall");
                    _primary.Text = Strings.T(removing ? "remove" : "install");
                    _primary.Visible = true;
                    _tertiary.Visible = false;
                }

                _secondary.Text = Strings.T("cancel");
                break;

            case UiState.Working:
                _tertiary.Visible = false;
                // Example: after a maintenance Repair click, _action is Repair and the status
                // reads "repairing". Install and any other action fall through to "installing".
                _status.Text = Strings.T(_action == LaunchAction.Uninstall ? "removing" : (_action == LaunchAction.Repair ? "repairing" : "installing"));
                _secondary.Text = Strings.T("cancel");
                break;

            case UiState.Done:
                _tertiary.Visible = false;
                _secondary.Text = Strings.T("close");
                break;
        }
    }

    /// <summary>
    /// A failed detection goes straight to the completion screen, with its status as the exit code.
    /// Silent runs and uninstall launches skip the ready screen and plan immediately; otherwise the
    /// form waits for a click.
    /// </summary>
    public void HandleDetectComplete(int status, bool installed)
    {
        if (!SetupBootstrapper.Succeeded(status))
        {
            HandleApplyComplete(status);
            return;
        }

        _maintenance = installed && _action == LaunchAction.Install && !_silent;
        if (_silent || _action == LaunchAction.Uninstall)
        {
            EnterWorking();
            _ba.DoPlan(_action);
        }
        else
        {
            _state = UiState.Ready;
            _primary.Enabled = true;
            _tertiary.Enabled = true;
            ApplyStrings();
        }
    }

    /// <summary>
    /// A successful plan is applied at once. A failure reuses the completion path, so its code is
    /// both recorded and shown.
    /// </summary>
    public void HandlePlanComplete(int status)
    {
        if (SetupBootstrapper.Succeeded(status))
        {
            _ba.DoApply(Handle);
        }
        else
        {
            HandleApplyComplete(status);
        }
    }

    public void HandleApplyBegin()
    {
        EnterWorking();
        if (!_silent)
        {
            _progress.Visible = true;
        }
    }

    /// <summary>
    /// ProgressBar.Value throws outside Minimum..Maximum, so the engine percentage is clamped to
    /// 0..100; for example, 105 becomes 100.
    /// </summary>
    public void HandleProgress(int overall)
    {
        if (overall < 0)
        {
            overall = 0;
        }

        if (overall > 100)
        {
            overall = 100;
        }

        _progress.Value = overall;
    }

    /// <summary>
    /// Detect, plan and apply failures and apply success all end here, and the status becomes the
    /// exit code passed to engine.Quit. Silent runs close immediately, which ends the message loop
    /// and lets Run return.
    /// </summary>
    public void HandleApplyComplete(int status)
    {
        _ba.SetExitCode(status);
        if (_silent)
        {
            Close();
            return;
        }

        _state = UiState.Done;
        _progress.Visible = false;
        _langCombo.Enabled = false;
        _primary.Visible = false;

        if (SetupBootstrapper.Succeeded(status))
        {
            _status.ForeColor = Color.FromArgb(0, 120, 50);
            _status.Text = Strings.T(_action == LaunchAction.Uninstall ? "doneRemove" : (_action == LaunchAction.Repair ? "doneRepair" : "doneInstall"));
        }
        else
        {
            _status.ForeColor = Color.FromArgb(170, 0, 0);
            // The unchecked cast prints a negative HRESULT as eight hex digits; for example, -1
            // prints as FFFFFFFF.
            _status.Text = string.Format(Strings.T("failed"), unchecked((uint)status));
        }

        _secondary.Text = Strings.T("close");
        _secondary.Enabled = true;
    }

    /// <summary>
    /// Disables the primary button and the language choice before planning, so a second click
    /// cannot start another plan.
    /// </summary>
    private void EnterWorking()
    {
        _state = UiState.Working;
        _primary.Enabled = false;
        _langCombo.Enabled = false;
        ApplyStrings();
    }

    private void OnPrimaryClick(object? sender, EventArgs e)
    {
        if (_state != UiState.Ready)
        {
            return;
        }

        // On the maintenance screen the primary button means Repair; otherwise the install or
        // uninstall chosen at launch is kept.
        _action = _maintenance ? LaunchAction.Repair : (_action == LaunchAction.Uninstall ? LaunchAction.Uninstall : LaunchAction.Install);
        EnterWorking();
        _ba.DoPlan(_action);
    }

    private void OnTertiaryClick(object? sender, EventArgs e)
    {
        if (_state != UiState.Ready)
        {
            return;
        }

        _action = LaunchAction.Uninstall;
        EnterWorking();
        _ba.DoPlan(LaunchAction.Uninstall);
    }

    /// <summary>
    /// While Working, the button requests cancellation and disables itself; the engine sees the
    /// request at its next progress callback. In Ready or Done it closes the window, and a close
    /// from Ready leaves the exit code at 0.
    /// </summary>
    private void OnSecondaryClick(object? sender, EventArgs e)
    {
        if (_state == UiState.Working)
        {
            _ba.RequestCancel();
            _secondary.Enabled = false;
        }
        else
        {
            Close();
        }
    }
}

internal enum Lang
{
    En,
    Ru,
}

/// <summary>
/// Holds the current language and two caption tables keyed by the same names.
/// </summary>
internal static class Strings
{
    public static Lang Current = Lang.En;

    private static readonly Dictionary<string, string> En = new()
    {
        ["window"] = "EVI Player Setup",
        ["title"] = "EVI Player",
        ["subtitle"] = "Video surveillance client",
        ["language"] = "Language:",
        ["installPath"] = "Install location:",
        ["readyInstall"] = "Ready to install EVI Player on this computer.",
        ["readyRemove"] = "EVI Player is installed. You can remove it.",
        ["readyMaintenance"] = "EVI Player is already installed. Repair or remove it.",
        ["install"] = "Install",
        ["remove"] = "Remove",
        ["repair"] = "Repair",
        ["cancel"] = "Cancel",
        ["close"] = "Close",
        ["installing"] = "Installing...",
        ["removing"] = "Removing...",
        ["repairing"] = "Repairing...",
        ["doneInstall"] = "EVI Player was installed successfully.",
        ["doneRemove"] = "EVI Player was removed.",
        ["doneRepair"] = "EVI Player was repaired.",
        ["failed"] = "Setup failed (code 0x{0:X8}). See the log for details.",
        ["cancelled"] = "Setup was cancelled.",
        ["tlsNote"] = "Note: insecure TLS (EVI_INSECURE_TLS=1) is enabled by default for test environments; a warning is printed at every launch.",
    };

    private static readonly Dictionary<string, string> Ru = new()
    {
        ["window"] = "Установка EVI Player",
        ["title"] = "EVI Player",
        ["subtitle"] = "Клиент видеонаблюдения",
        ["language"] = "Язык:",
        ["installPath"] = "Папка установки:",
        ["readyInstall"] = "Программа готова к установке на этот компьютер.",
        ["readyRemove"] = "EVI Player установлен. Его можно удалить.",
        ["readyMaintenance"] = "EVI Player уже установлен. Восстановите или удалите его.",
        ["install"] = "Установить",
        ["remove"] = "Удалить",
        ["repair"] = "Восстановить",
        ["cancel"] = "Отмена",
        ["close"] = "Закрыть",
        ["installing"] = "Установка...",
        ["removing"] = "Удаление...",
        ["repairing"] = "Восстановление...",
        ["doneInstall"] = "EVI Player успешно установлен.",
        ["doneRemove"] = "EVI Player удалён.",
        ["doneRepair"] = "EVI Player восстановлен.",
        ["failed"] = "Ошибка установки (код 0x{0:X8}). Подробности в журнале.",
        ["cancelled"] = "Установка отменена.",
        ["tlsNote"] = "Примечание: небезопасный TLS (EVI_INSECURE_TLS=1) включён по умолчанию для тестовых сред; при каждом запуске выводится предупреждение.",
    };

    /// <summary>
    /// A key missing from the current table returns the key itself, so a wrong key shows its name
    /// instead of throwing.
    /// </summary>
    public static string T(string key) => (Current == Lang.Ru ? Ru : En).TryGetValue(key, out var value) ? value : key;
}
