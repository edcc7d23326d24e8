// Stand-in for the WiX Burn engine, the Windows-only host program that starts a bootstrapper
// application: a plain engine that lets the setup program run here. It installs nothing; the bundle's
// registration is a file in the folder named by BURN_STANDIN_DIR (default: a folder under the user's
// local application data).
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace WixToolset.BootstrapperApplicationApi;

public static class ManagedBootstrapperApplication
{
    /// <summary>Plays the engine for the process's command line and ends the process with the code given to Quit.</summary>
    public static void Run(BootstrapperApplication application) =>
        Environment.Exit(Run(application, Environment.GetCommandLineArgs().Skip(1).ToArray()));

    /// <summary>Plays the engine for the switches given (-uninstall, -repair, -quiet, -passive) and returns the code given to Quit.</summary>
    public static int Run(BootstrapperApplication application, string[] args)
    {
        var engine = new StandInEngine(application);
        application.OnCreate(new CreateEventArgs(engine, new Command(args)));
        application.Run();
        return engine.ExitCode;
    }

    private sealed class Command(string[] args) : IBootstrapperCommand
    {
        public LaunchAction Action { get; } =
            Has(args, "-uninstall") ? LaunchAction.Uninstall : Has(args, "-repair") ? LaunchAction.Repair : LaunchAction.Install;

        public Display Display { get; } =
            Has(args, "-quiet") ? Display.None : Has(args, "-passive") ? Display.Passive : Display.Full;

        private static bool Has(string[] args, string name) => args.Contains(name, StringComparer.OrdinalIgnoreCase);
    }
}

internal sealed class StandInEngine(BootstrapperApplication application) : IEngine
{
    /// <summary>ERROR_INSTALL_USEREXIT as an HRESULT.</summary>
    private const int UserExit = unchecked((int)0x80070642);

    /// <summary>E_FAIL, the status of an error whose code is no HRESULT (Mono gives errno values).</summary>
    private const int Failed = unchecked((int)0x80004005);

    private readonly string _registration = Path.Combine(
        Environment.GetEnvironmentVariable("BURN_STANDIN_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BurnStandIn"),
        "bundle.registration");

    private LaunchAction _planned;

    public int ExitCode { get; private set; }

    public void Detect() => OnEngineThread(() => application.OnDetectComplete(new DetectCompleteEventArgs(0)));

    public void Plan(LaunchAction action)
    {
        _planned = action;
        OnEngineThread(() => application.OnPlanComplete(new PlanCompleteEventArgs(0)));
    }

    public void Apply(IntPtr hwndParent) => OnEngineThread(() =>
    {
        application.OnApplyBegin(new ApplyBeginEventArgs());
        int status = 0;
        for (int percent = 0; percent <= 100 && status == 0; percent += 10)
        {
            var progress = new ProgressEventArgs(percent);
            application.OnProgress(progress);
            if (progress.Cancel)
            {
                status = UserExit;
            }
            else
            {
                Thread.Sleep(150);
            }
        }

        if (status == 0)
        {
            try
            {
                if (_planned == LaunchAction.Uninstall)
                {
                    File.Delete(_registration);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_registration));
                    File.WriteAllText(_registration, _planned.ToString());
                }
            }
            catch (Exception e)
            {
                status = e.HResult < 0 ? e.HResult : Failed;
                application.OnError(new ErrorEventArgs(e.HResult, e.Message));
            }
        }

        application.OnApplyComplete(new ApplyCompleteEventArgs(status));
    });

    public void Quit(int exitCode) => ExitCode = exitCode;

    public long GetVariableNumeric(string name) => name == "WixBundleInstalled"
        ? (File.Exists(_registration) ? 1 : 0)
        : throw new ArgumentException("Unknown numeric variable: " + name, nameof(name));

    public void Log(LogLevel level, string message) => Console.Error.WriteLine(level + ": " + message);

    private static void OnEngineThread(Action work) => new Thread(() => work()) { IsBackground = true, Name = "StandInEngine" }.Start();
}
