namespace SyneNix.Core.Services.Updates;

public interface ILaunchGate
{
    string LaunchRefusal { get; }
    void Close(string reason);
    void Open();
}
