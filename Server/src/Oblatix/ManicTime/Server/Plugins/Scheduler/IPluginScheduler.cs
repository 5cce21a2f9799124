namespace Oblatix.ManicTime.Server.Plugins.Scheduler;

/// <summary>A plug-in's timed job: started with the host and stopped at its shutdown.</summary>
public interface IPluginScheduler
{
    void Start();

    Task Stop();
}
