/*
 * Builds where the database lives and how to open it: the Data folder sits under the application
 * base directory and is created on demand, the file path is built from that folder, and the
 * password joins a fixed prefix with the salt constant.
 */
using System;
using System.IO;

namespace DALRONO.Infrastructure.Data
{
    public static class DatabaseConfig
    {
        private const string InternalSalt = "YOUR_DATABASE_SALT_HERE";

        /// <summary>
        /// Creating the folder here means every path or connection string built from it points at a
        /// directory that exists.
        /// </summary>
        public static string GetDatabaseDirectory()
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string dataDir = Path.Combine(appDir, "Data");
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }
            return dataDir;
        }

        public static string GetDatabaseFilePath()
        {
            return Path.Combine(GetDatabaseDirectory(), "dalrono_dharamshala.db");
        }

        public static string GetDatabasePassword()
        {
            return "YOUR_DATABASE_PASSWORD_PREFIX_" + InternalSalt;
        }

        public static string GetConnectionString()
        {
            string dbPath = GetDatabaseFilePath();
            string dbPassword = GetDatabasePassword();
            return $"Data Source={dbPath};Password={dbPassword};";
        }
    }
}
