// Stand-in for PowerShell's System.Management.Automation (see README): the cmdlet base classes,
// whose steps the management-shell stand-in (Shell/) calls in order.
namespace System.Management.Automation
{
    public abstract class Cmdlet
    {
        protected virtual void BeginProcessing() { }

        protected virtual void ProcessRecord() { }

        protected virtual void EndProcessing() { }
    }

    public abstract class PSCmdlet : Cmdlet
    {
    }
}
