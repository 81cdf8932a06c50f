// Stand-in for PowerShell's System.Management.Automation (see README): a switch parameter, set by
// naming it (-Name) or by -Name:$true / -Name:$false.
namespace System.Management.Automation
{
    public struct SwitchParameter
    {
        private readonly bool isPresent;

        public SwitchParameter(bool isPresent)
        {
            this.isPresent = isPresent;
        }

        public bool IsPresent { get { return isPresent; } }

        public static implicit operator bool(SwitchParameter switchParameter)
        {
            return switchParameter.isPresent;
        }

        public override string ToString()
        {
            return isPresent.ToString();
        }
    }
}
