// Stand-in for SharePoint 2010's cmdlet base classes (Microsoft.SharePoint.PowerShell): the members
// the project's cmdlets use (see README).
using System.Management.Automation;

namespace Microsoft.SharePoint.PowerShell
{
    public abstract class SPSetCmdletBase<TCmdletObject> : PSCmdlet where TCmdletObject : class
    {
        protected abstract void UpdateDataObject();

        protected override void ProcessRecord()
        {
            UpdateDataObject();
        }
    }
}
