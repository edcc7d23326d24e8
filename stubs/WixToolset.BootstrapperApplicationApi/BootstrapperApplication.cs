// Stand-in for the WiX bootstrapper application API (WixToolset.BootstrapperApplicationApi), which no
// package registry here serves: only the members that the setup program calls, written from its calls.
// The engine behind it is the stand-in in StandInEngine.cs.
using System;

namespace WixToolset.BootstrapperApplicationApi;

public enum LaunchAction
{
    Install,
    Uninstall,
    Repair,
}

public enum Display
{
    None,
    Passive,
    Full,
}

public enum LogLevel
{
    Error,
}

public interface IBootstrapperCommand
{
    LaunchAction Action { get; }
    Display Display { get; }
}

public interface IEngine
{
    void Detect();
    void Plan(LaunchAction action);
    void Apply(IntPtr hwndParent);
    void Quit(int exitCode);
    long GetVariableNumeric(string name);
    void Log(LogLevel level, string message);
}

public sealed class CreateEventArgs(IEngine engine, IBootstrapperCommand command) : EventArgs
{
    public IEngine Engine { get; } = engine;
    public IBootstrapperCommand Command { get; } = command;
}

public abstract class StatusEventArgs(int status) : EventArgs
{
    /// <summary>An HRESULT: negative on failure.</summary>
    public int Status { get; } = status;
}

public sealed class DetectCompleteEventArgs(int status) : StatusEventArgs(status);

public sealed class PlanCompleteEventArgs(int status) : StatusEventArgs(status);

public sealed class ApplyCompleteEventArgs(int status) : StatusEventArgs(status);

public sealed class ApplyBeginEventArgs : EventArgs;

public sealed class ProgressEventArgs(int overallPercentage) : EventArgs
{
    public int OverallPercentage { get; } = overallPercentage;
    public bool Cancel { get; set; }
}

public sealed class ErrorEventArgs(int errorCode, string errorMessage) : EventArgs
{
    public int ErrorCode { get; } = errorCode;
    public string ErrorMessage { get; } = errorMessage;
}

/// <summary>The base of a bootstrapper application; the engine calls the <c>On…</c> members.</summary>
public abstract class BootstrapperApplication
{
    protected IEngine engine = null!;

    protected internal virtual void OnCreate(CreateEventArgs args) => engine = args.Engine;

    protected internal abstract void Run();

    protected internal virtual void OnDetectComplete(DetectCompleteEventArgs args) { }

    protected internal virtual void OnPlanComplete(PlanCompleteEventArgs args) { }

    protected internal virtual void OnApplyBegin(ApplyBeginEventArgs args) { }

    protected internal virtual void OnProgress(ProgressEventArgs args) { }

    protected internal virtual void OnApplyComplete(ApplyCompleteEventArgs args) { }

    protected internal virtual void OnError(ErrorEventArgs args) { }
}
