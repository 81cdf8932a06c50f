// Stand-in for SharePoint 2010's utilities (Microsoft.SharePoint.Utilities): the members the
// project calls (see README).
using System.IO;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        /// <summary>
        /// A path under the setup folder (the "14 hive"), which the setting GRASP_SETUP_PATH names
        /// (default: grasp-setup in the temp folder); SharePoint's backslashes become '/'.
        /// </summary>
        public static string GetGenericSetupPath(string subFolder)
        {
            string setup = SPFarm.Setting("GRASP_SETUP_PATH", Path.Combine(Path.GetTempPath(), "grasp-setup"));
            return Path.Combine(setup, (subFolder ?? "").Replace('\\', '/').TrimStart('/'));
        }
    }
}
