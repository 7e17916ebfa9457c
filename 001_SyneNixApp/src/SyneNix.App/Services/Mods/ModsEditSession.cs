namespace SyneNix.App.Services.Mods;

/// <summary>Tracks whether an instance is actively being edited on the «Моды» page.</summary>
public sealed class ModsEditSession
{
    public Guid? InstanceId { get; private set; }

    public event EventHandler? Changed;

    public void Begin(Guid instanceId)
    {
        // Begin always raises Changed, even when the same instance is already set.
        InstanceId = instanceId;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void End()
    {
        // Changed is raised only when a session was active, so repeated End calls stay silent.
        if (InstanceId is null)
        {
            return;
        }

        InstanceId = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
