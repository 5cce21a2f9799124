using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>Times a piece of work as an activity that a listener can record.</summary>
public static class Profiler
{
    private static readonly ActivitySource Source = new("Oblatix.ManicTime.Server");

    public static IDisposable Task(string name, object state = null) => Source.StartActivity(name);

    public static IDisposable NewTask(string name) => Source.StartActivity(name, ActivityKind.Internal, parentContext: default);
}
