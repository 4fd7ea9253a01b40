using System.Configuration;
using SoldeVex.PriveBex.Data.Core;

namespace SoldeVex.PriveBex.Data.Access
{
    public static class DatabaseFactory
    {
        /// <summary>
        /// A database on the connection that the SolreraDataAccess config section describes.
        /// </summary>
        public static IDatabase Create()
        {
            DataConfigSection section = (DataConfigSection)ConfigurationManager.GetSection("SolreraDataAccess");
            return new DatabaseBase(new DbInstance(section.DatabaseType, section.Server, section.Database, section.User, section.Password));
        }
    }
}
