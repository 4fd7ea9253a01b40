/*
 * Exposes the five connection attributes of the SolreraDataAccess config section; DatabaseFactory
 * reads them and hands them to DbInstance.
 */
using System.Configuration;

namespace SoldeVex.PriveBex.Data.Access
{
    /// <summary>
    /// The SolreraDataAccess section of the application's config file.
    /// </summary>
    public class DataConfigSection : ConfigurationSection
    {
        /// <summary>
        /// IsRequired makes loading the section throw when the attribute is missing; DbInstance
        /// then rejects any value but SQLServer.
        /// </summary>
        [ConfigurationProperty("DatabaseType", IsRequired = true)]
        public string DatabaseType => (string)this["DatabaseType"];

        [ConfigurationProperty("Server", IsRequired = true)]
        public string Server => (string)this["Server"];

        [ConfigurationProperty("Database", IsRequired = true)]
        public string Database => (string)this["Database"];

        [ConfigurationProperty("User", IsRequired = true)]
        public string User => (string)this["User"];

        [ConfigurationProperty("Password", IsRequired = true)]
        public string Password => (string)this["Password"];
    }
}
