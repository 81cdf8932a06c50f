using System.Collections.Generic;
using Microsoft.SharePoint.Administration;

namespace Grasp.ServiceLibrary.Tools
{
    /// <summary>
    /// Finds the SQL databases of the farm.
    /// </summary>
    public static class DBTools
    {
        /// <summary>
        /// The databases of the managed metadata service application whose term store has the given
        /// name; their names start with the name of the service application, which is the name of
        /// its term store.
        /// </summary>
        public static List<SPDatabase> getMetadataDatabases(string termStoreName)
        {
            List<SPDatabase> result = new List<SPDatabase>();
            foreach (SPService service in SPFarm.Local.Services)
            {
                SPDatabaseService databaseService = service as SPDatabaseService;
                if (databaseService == null) continue;
                foreach (SPDatabaseServiceInstance instance in databaseService.Instances)
                {
                    foreach (SPDatabase database in instance.Databases)
                    {
                        if (database.Name.StartsWith(termStoreName)) result.Add(database);
                    }
                }
            }
            return result;
        }
    }
}
