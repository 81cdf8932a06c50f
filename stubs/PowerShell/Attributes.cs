// Stand-in for PowerShell's System.Management.Automation (see README): the attributes that name a
// cmdlet and its parameters, read by the management-shell stand-in (Shell/).
namespace System.Management.Automation
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CmdletAttribute : Attribute
    {
        private readonly string verbName;
        private readonly string nounName;

        public CmdletAttribute(string verbName, string nounName)
        {
            this.verbName = verbName;
            this.nounName = nounName;
        }

        public string VerbName { get { return verbName; } }
        public string NounName { get { return nounName; } }
        public bool SupportsShouldProcess { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ParameterAttribute : Attribute
    {
        public ParameterAttribute()
        {
            Position = int.MinValue;
        }

        public bool Mandatory { get; set; }
        public bool ValueFromPipeline { get; set; }
        /// <summary>The place of a positional argument; int.MinValue (the default) for none.</summary>
        public int Position { get; set; }
    }

    /// <summary>The verb the cmdlets use; the cmdlets call it VerbsData.Push (see README).</summary>
    public static class VerbsData
    {
        public const string Push = "Push";
    }
}
