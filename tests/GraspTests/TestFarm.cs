using System;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GraspTests
{
    /// <summary>A new, empty farm for each test, in a file of its own.</summary>
    public static class TestFarm
    {
        public static string PortalUrl
        {
            get { return Environment.GetEnvironmentVariable("GRASP_PORTAL_URL") ?? "http://127.0.0.1:8080/"; }
        }

        public static SPSite NewFarm()
        {
            Environment.SetEnvironmentVariable("GRASP_FARM_FILE", Path.Combine(Path.GetTempPath(), "grasp-test-" + Guid.NewGuid().ToString("N") + ".json"));
            return new SPSite(PortalUrl);
        }

        public static TermStore NewStore()
        {
            return new TaxonomySession(NewFarm()).TermStores[0];
        }

        public static TermSet NewTermSet()
        {
            return NewStore().CreateGroup("G").CreateTermSet("S");
        }
    }
}
