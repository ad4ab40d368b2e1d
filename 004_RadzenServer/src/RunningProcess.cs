/*
 * Wraps a launched process; stopping kills its whole tree, then disposes it.
 */
using System.Diagnostics;

namespace Radzen.Server;

public class RunningProcess
{
    public Process Process { get; set; }

    public virtual void Stop()
    {
        Process.KillTree();
        Process.Dispose();
    }
}
