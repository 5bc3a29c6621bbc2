/*
 * Opens SQL Server connections to a local instance on TCP port 10174, either to the charm catalog
 * or to master, and runs plain or parameterized commands on them. Scalar helpers dispose their
 * connection once the value is read. Reader helpers leave the connection open and tie it to the
 * returned reader, so the caller must dispose the reader to release it. GetSetting and SetSetting
 * build on the parameterized helpers to read and upsert rows of the SystemSetting key/value table,
 * and CmdDbSetting wraps both for a command.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using NLog;

namespace CharmInstallationManagerLib.Helpers
{
    public static class CharmDatabaseHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each call opens a fresh connection to the charm catalog, and the caller owns it and must
        /// dispose it.
        /// </summary>
        private static async Task<SqlConnection> GetConnection()
        {
            var conn = new SqlConnection();
            conn.ConnectionString = new SqlConnectionStringBuilder
            {
                DataSource = @"tcp:127.0.0.1,10174",
                InitialCatalog = "charm",
                UserID = "sa",
                Password = @"<sa-password>"
            }.ConnectionString;
            await conn.OpenAsync();

            return conn;
        }


        /// <summary>
        /// Uses the same server and login as GetConnection but on master, which restore commands
        /// need because they cannot run while connected to the database being restored.
        /// </summary>
        private static async Task<SqlConnection> GetMasterConnection()
        {
            var conn = new SqlConnection();
            conn.ConnectionString = new SqlConnectionStringBuilder
            {
                DataSource = @"tcp:127.0.0.1,10174",
                InitialCatalog = "master",
                UserID = "sa",
                Password = @"<sa-password>"
            }.ConnectionString;
            await conn.OpenAsync();

            return conn;
        }

        public static async Task<object> ExecuteScalarMaster(string sql)
        {
            using var conn = await GetMasterConnection();

            var cmd = new SqlCommand(sql, conn);
            // Five minutes instead of the SqlCommand default of 30 seconds, leaving room for
            // long-running commands such as a database restore.
            cmd.CommandTimeout = 300;

            return await cmd.ExecuteScalarAsync();
        }

        public static async Task<SqlDataReader> ExecuteReaderMaster(string sql)
        {
            var conn = await GetMasterConnection();

            var cmd = new SqlCommand(sql,conn);

            // There is no using here because the connection must stay open while the caller reads.
            // CloseConnection closes it when the reader is closed or disposed.
            return await cmd.ExecuteReaderAsync(CommandBehavior.CloseConnection);
        }

        public static async Task<object> ExecuteScalarCharm(string sql)
        {
            using var conn = await GetConnection();

            var cmd = new SqlCommand(sql, conn);

            return await cmd.ExecuteScalarAsync();
        }

        public static async Task<SqlDataReader> ExecuteReaderCharm(string sql)
        {
            var conn = await GetConnection();

            var cmd = new SqlCommand(sql, conn);

            return await cmd.ExecuteReaderAsync(CommandBehavior.CloseConnection);
        }

        private static async Task<object> ExecuteScalarCharmParameterized(string sql, params SqlParameter[] parameters)
        {
            using var conn = await GetConnection();

            var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddRange(parameters);

            return await cmd.ExecuteScalarAsync();
        }

        private static async Task<SqlDataReader> ExecuteReaderCharmParameterized(string sql, params SqlParameter[] parameters)
        {
            var conn = await GetConnection();

            var cmd = new SqlCommand(sql, conn);
            cmd.Parameters.AddRange(parameters);

            return await cmd.ExecuteReaderAsync(CommandBehavior.CloseConnection);
        }

        public static async Task<string> GetSetting(string key)
        {
            // A null key is sent as an empty string. The as-cast yields null both when no row
            // matches and when the value column is NULL.
            var result = await ExecuteScalarCharmParameterized("SELECT value FROM SystemSetting WHERE SETTING = @key", new SqlParameter("@key", key ?? ""));

            return result as string;
        }

        public static async Task SetSetting(string key, string value)
        {

            // 0 serves as the not-found marker, both in the loop and in the branch below.
            int    settingId = 0;
            string settingValue = "";
            using (var rdr = await ExecuteReaderCharmParameterized("SELECT id, value FROM SystemSetting WHERE SETTING = @key", new SqlParameter("@key", key ?? "")))
            {

                // Read advances before settingId is tested, so only the first matching row is
                // taken. GetString throws if that row's value is NULL.
                while (rdr.Read() && settingId == 0)
                {
                    settingId = rdr.GetInt32(0);
                    settingValue = rdr.GetString(1);
                }
            }

            if (settingId != 0)
            {   
                _logger.Debug($"Changing setting {key} from {settingValue} to {value}");
                // The update targets the id just read, so if the key appears in several rows, only
                // that first row changes. A null value is stored as an empty string.
                await ExecuteScalarCharmParameterized("UPDATE SystemSetting SET value = @value WHERE id = @id", new SqlParameter("@value", value ?? ""), new SqlParameter("@id", settingId));
                _logger.Debug($"Changed To {await GetSetting(key)}");
            }
            else
            {
                _logger.Debug($"Creating setting {key} with {value}");
                await ExecuteScalarCharmParameterized("INSERT INTO SystemSetting(setting,value) VALUES(@key,@value)", new SqlParameter("@key", key ?? ""), new SqlParameter("@value", value ?? ""));                
            }
        }

        /// <summary>
        /// With update false, newValue is ignored and the call only logs the current value. With
        /// update true, the value is read again after writing, so the log shows what the table now
        /// holds.
        /// </summary>
        public static async Task CmdDbSetting(string key, bool update, string newValue)
        {
            var value = await GetSetting(key);
            _logger.Info($"Db Setting {key} = {value}");

            if (update)
            {
                await SetSetting(key, newValue);

                value = await GetSetting(key);
                _logger.Info($"Db Setting Updated To = {value}");
            }

        }

    }
}
