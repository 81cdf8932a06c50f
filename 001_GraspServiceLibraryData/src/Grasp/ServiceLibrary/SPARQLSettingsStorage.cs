using System;

namespace Grasp.ServiceLibrary
{
    /// <summary>
    /// The triple store's address, type and credentials and the memcached host and port, kept in
    /// the properties of a service application.
    /// </summary>
    public static class SPARQLSettingsStorage
    {
        private const string UrlKey = "Grasp.TriplestoreURL", TypeKey = "Grasp.TriplestoreType", UserKey = "Grasp.TriplestoreUser",
            PasswordKey = "Grasp.TriplestorePassword", MemcachedHostKey = "Grasp.MemcachedHost", MemcachedPortKey = "Grasp.MemcachedPort";

        /// <summary>One of the types that Manage.aspx lists; "generic" until one is stored.</summary>
        public static string getTriplestoreType(GraspServiceApplication application)
        {
            return (string)application.Properties[TypeKey] ?? "generic";
        }

        public static string getTriplestoreURL(GraspServiceApplication application)
        {
            return (string)application.Properties[UrlKey] ?? "";
        }

        public static string getTriplestoreUser(GraspServiceApplication application)
        {
            return (string)application.Properties[UserKey] ?? "";
        }

        public static string getTriplestorePass(GraspServiceApplication application)
        {
            return (string)application.Properties[PasswordKey] ?? "";
        }

        /// <summary>The memcached host; "" when none is used.</summary>
        public static string getMemcachedHost(GraspServiceApplication application)
        {
            return (string)application.Properties[MemcachedHostKey] ?? "";
        }

        public static int getMemcachedPort(GraspServiceApplication application)
        {
            return Convert.ToInt32(application.Properties[MemcachedPortKey] ?? 0);
        }

        public static void storeSettings(GraspServiceApplication application, string url, string type, string user)
        {
            application.Properties[UrlKey] = url;
            application.Properties[TypeKey] = type;
            application.Properties[UserKey] = user;
            application.Update();
        }

        public static void storePasswordForTS(GraspServiceApplication application, string password)
        {
            application.Properties[PasswordKey] = password;
            application.Update();
        }

        /// <summary>Stores the memcached host and port; "" and 0 for none.</summary>
        public static void storeMemcachedData(GraspServiceApplication application, string host, int port)
        {
            application.Properties[MemcachedHostKey] = host;
            application.Properties[MemcachedPortKey] = port;
            application.Update();
        }
    }
}
