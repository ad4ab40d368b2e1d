/*
 * Stops the emulator through adb's kill command instead of killing its process tree.
 */
namespace Radzen.Server;

public class AndroidEmulatorProcess : RunningProcess
{
    public string AndroidSdkRoot { get; set; }

    public override void Stop()
    {
        ProcessRunner.Exec(Path.Join(AndroidSdkRoot, "platform-tools", "adb"), "emu", "kill");
    }
}
