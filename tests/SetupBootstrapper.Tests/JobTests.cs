using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EviPlayerBA;
using WixToolset.BootstrapperApplicationApi;
using Xunit;

namespace SetupBootstrapper.Tests;

/// <summary>
/// The jobs of shared/JOBS.md, each started as Program.Main starts the program and worked through its
/// window as a person would.
/// </summary>
public sealed class JobTests : IDisposable
{
    private const int UserExit = unchecked((int)0x80070642);

    private readonly string _temp = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
    private string _registrationDir;
    /// <summary>
    /// These forms were already open when a later Start ran, so Forms() can tell this run's window
    /// from windows left by earlier runs in the same process.
    /// </summary>
    private Form[] _formsBefore = [];

    public JobTests()
    {
        _registrationDir = Path.Combine(_temp, "registration");
        Directory.CreateDirectory(_temp);
    }

    public void Dispose()
    {
        // Strings.Current is static, and resetting it keeps a language chosen in one test from
        // reaching the next.
        Strings.Current = Lang.En;
        Directory.Delete(_temp, true);
    }

    [Fact]
    public async Task Install_InPassiveWindow_RegistersAndClosesWithZero()
    {
        var exit = Start("-passive");
        var form = Window();
        Click(form, "Install");
        Assert.True(OnUi(form, () =>
        {
            form.Close(); // the close box while installing
            return form.Visible;
        }), "the window closed during apply");
        WaitForStatus(form, "EVI Player was installed successfully.");
        Assert.True(Registered);
        Click(form, "Close");
        Assert.Equal(0, await exit);
    }

    [Fact]
    public async Task Maintenance_FromRepairSwitch_OffersRepairAndRemove_RemoveUnregisters()
    {
        InstallQuietly();
        var exit = Start("-repair");
        var form = Window();
        WaitForStatus(form, "EVI Player is already installed. Repair or remove it.");
        Find<Button>(form, "Repair");
        Click(form, "Remove");
        WaitForStatus(form, "EVI Player was removed.");
        Assert.False(Registered);
        Click(form, "Close");
        Assert.Equal(0, await exit);
    }

    [Fact]
    public async Task UninstallSwitch_RemovesWithoutAClick()
    {
        InstallQuietly();
        var exit = Start("-uninstall");
        var form = Window();
        WaitForStatus(form, "Removing...");
        WaitForStatus(form, "EVI Player was removed.");
        Assert.False(Registered);
        Click(form, "Close");
        Assert.Equal(0, await exit);
    }

    [Fact]
    public async Task Quiet_ShowsNoWindowAndEndsByItself()
    {
        var exit = Start("-quiet");
        while (!exit.IsCompleted)
        {
            Assert.DoesNotContain(Forms(), form => form.Visible);
            Thread.Sleep(20);
        }

        Assert.Equal(0, await exit);
        Assert.True(Registered);
        // This runs on the test thread. -uninstall decides the action and -quiet the display, so
        // it removes the registration without a window.
        Assert.Equal(0, ManagedBootstrapperApplication.Run(new EviPlayerBA.SetupBootstrapper(), ["-quiet", "-uninstall"]));
        Assert.False(Registered);
    }

    [Fact]
    public async Task Cancel_StopsApply_OnceOnly_WithUserExitCode()
    {
        var exit = Start();
        var form = Window();
        Click(form, "Install");
        // Click tells whether the button is still enabled after the click, so false means the
        // first press disabled Cancel.
        Assert.False(Click(form, "Cancel"), "Cancel stays pressable after the first press");
        // The engine checks Cancel at each 10% progress tick and sleeps 150 ms between ticks,
        // which leaves time for the click to land before apply finishes.
        WaitForStatus(form, "Setup failed (code 0x80070642).");
        Assert.False(Registered);
        Click(form, "Close");
        Assert.Equal(UserExit, await exit);
    }

    [Fact]
    public async Task Language_SwitchesReadyTexts_AndLocksOnceWorkStarts()
    {
        var exit = Start();
        var form = Window();
        WaitForStatus(form, "Ready to install EVI Player on this computer.");
        var combo = Find<ComboBox>(form, "English");
        OnUi(form, () => combo.SelectedItem = "Русский");
        WaitForStatus(form, "Программа готова к установке на этот компьютер.");
        Find<Button>(form, "Отмена");
        Click(form, "Установить");
        Assert.False(OnUi(form, () => combo.Enabled));
        WaitForStatus(form, "EVI Player успешно установлен.");
        Click(form, "Закрыть");
        Assert.Equal(0, await exit);
    }

    [Fact]
    public async Task Failure_IsLoggedShownInHexAndReturned()
    {
        // A plain file now sits where the registration folder's parent must be, so the engine's
        // Directory.CreateDirectory throws and apply completes with a negative status.
        File.WriteAllText(Path.Combine(_temp, "file"), "");
        _registrationDir = Path.Combine(_temp, "file", "registration");
        var log = new StringWriter();
        var stderr = Console.Error;
        // The engine's Log writes to Console.Error, so swapping the writer captures what the
        // program logs on failure.
        Console.SetError(log);
        try
        {
            var exit = Start();
            var form = Window();
            Click(form, "Install");
            string status = Find<Label>(form, "Setup failed (code 0x").Text;
            Click(form, "Close");
            int code = await exit;
            Assert.True(code < 0);
            // The exit code is shown as unsigned hex: for example, -2147023294 becomes 0x80070642,
            // which must appear in the status text.
            Assert.Contains($"0x{unchecked((uint)code):X8}", status);
            Assert.Matches(@"\[EviSetupBA\] error -?\d+: \S", log.ToString());
        }
        finally
        {
            Console.SetError(stderr);
        }
    }

    /// <summary>
    /// Uninstall deletes the registration file but keeps its folder, so whether the folder holds
    /// any file, not whether it exists, tells if the bundle is registered.
    /// </summary>
    private bool Registered => Directory.Exists(_registrationDir) && Directory.GetFiles(_registrationDir).Length > 0;

    private void InstallQuietly() => Assert.Equal(0, Start("-quiet").Result);

    /// <summary>Starts the program as Program.Main does, on a thread of its own; the task ends with the exit code.</summary>
    private Task<int> Start(params string[] switches)
    {
        // Environment variables are shared by the whole process. The engine reads this one when
        // Run constructs it, so each run uses the folder set last.
        Environment.SetEnvironmentVariable("BURN_STANDIN_DIR", _registrationDir);
        _formsBefore = [.. _formsBefore, .. Forms()];
        var exit = new TaskCompletionSource<int>();
        // ManagedBootstrapperApplication.Run returns only after the application's Run does, so
        // running it here keeps the test thread free to drive the window.
        new Thread(() => exit.SetResult(ManagedBootstrapperApplication.Run(new EviPlayerBA.SetupBootstrapper(), switches))).Start();
        return exit.Task;
    }

    /// <summary>The forms that this test's run opened.</summary>
    private Form[] Forms()
    {
        while (true)
        {
            try
            {
                return Application.OpenForms.Cast<Form>().Except(_formsBefore).ToArray();
            }
            catch (InvalidOperationException)
            {
                // The UI thread changed the list while it was read.
            }
        }
    }

    private Form Window() => WaitUntil(() => Forms().FirstOrDefault(form => form.Visible && form.IsHandleCreated), "no window opened");

    /// <summary>
    /// Only visible, enabled controls whose text contains the substring match, so waiting for a
    /// disabled button times out instead of finding it.
    /// </summary>
    private static T Find<T>(Form form, string text) where T : Control =>
        WaitUntil(() => OnUi(form, () => All(form).OfType<T>().FirstOrDefault(control => control.Visible && control.Enabled && control.Text.Contains(text))), "no " + typeof(T).Name + " shows " + text);

    /// <summary>Clicks the button on the form's own thread and tells whether it is still enabled after the click.</summary>
    private static bool Click(Form form, string text)
    {
        var button = Find<Button>(form, text);
        return OnUi(form, () =>
        {
            button.PerformClick();
            return button.Enabled;
        });
    }

    private static void WaitForStatus(Form form, string text) => Find<Label>(form, text);

    private static T OnUi<T>(Form form, Func<T> work) => (T)form.Invoke(work);

    /// <summary>
    /// Each control comes before its own descendants, so the parent's whole tree is flattened
    /// depth-first.
    /// </summary>
    private static Control[] All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(control => All(control).Prepend(control)).ToArray();

    private static T WaitUntil<T>(Func<T?> probe, string failure) where T : class
    {
        var clock = Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(20))
        {
            if (probe() is { } found)
            {
                return found;
            }

            Thread.Sleep(20);
        }

        throw new TimeoutException(failure);
    }
}
