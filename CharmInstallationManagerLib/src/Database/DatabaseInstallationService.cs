/*
 * Restores the CHARM database from a .charmsqlbak backup kept under C:\charm\prereq, and lists the
 * backups found there. CmdRestore first asks SQL Server for the backup's file list through
 * CharmDatabaseHelper.ExecuteReaderMaster. It then builds one MOVE clause per file so that every
 * file lands in C:\charm\db. Finally it runs the RESTORE through ExecuteScalarMaster on a second
 * master connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Threading.Tasks;
using CharmInstallationManagerLib.Database;
using CharmInstallationManagerLib.Helpers;
using NLog;
using Galtefen.CharmSysCloud.Client;
using Galtefen.CharmSysCloud.Client.ClientConfig;

namespace CharmInstallationManagerLib.Database
{
    public class DatabaseInstallationService
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        public void CmdList()
        {
            _logger.Info("Listing available database images:");
            var charmInstallFolder = @"C:\charm\";
            // Path.GetDirectoryName drops the trailing separator, so the search folder is
            // C:\charm\prereq. If that folder does not exist, Directory.GetFiles throws and
            // nothing here catches it.
            var files = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(charmInstallFolder), "prereq"), "*.charmsqlbak");
            foreach (var f in files)
            {
                _logger.Info(Path.GetFileNameWithoutExtension(f));
            }
        }

        /// <summary>
        /// When imagePath is given, it is the full backup path and imageName is ignored; otherwise
        /// the name maps to C:\charm\prereq\&lt;imageName&gt;.charmsqlbak. Failures are logged, not
        /// rethrown, so the returned task completes either way.
        /// </summary>
        public async Task CmdRestore(string imageName, string imagePath = null)
        {

            var charmInstallFolder = @"C:\charm\";
            var folder = imagePath ?? Path.Combine(Path.GetDirectoryName(charmInstallFolder), "prereq", imageName + ".charmsqlbak");

            if (File.Exists(folder))
            {
                try
                {
                    // Doubling single quotes keeps the path valid inside a T-SQL string literal,
                    // e.g. a'b.charmsqlbak becomes a''b.charmsqlbak.
                    var escapedFolder = folder.Replace("'", "''");

                    _logger.Info("Getting FileList");
                    using var rdr = await CharmDatabaseHelper.ExecuteReaderMaster($"RESTORE FILELISTONLY FROM DISK = '{escapedFolder}'");

                    var moves = new List<string>();

                    while (await rdr.ReadAsync())
                    {
                        var logicalName = rdr.GetString(0);
                        // In RESTORE FILELISTONLY output, column 0 is the logical name and column
                        // 2 is the file type: D for data, L for log, and other letters for other
                        // kinds.
                        var type = rdr.GetString(2);
                        string physicalName = "";

                        switch (type)
                        {
                            case "D":
                                physicalName = @"charm.mdf";
                                break;
                            case "L":
                                physicalName = @"charm.ldf";
                                break;
                            default:
                                physicalName = @"charm.udf";
                                break;
                        }

                        var move = $@"MOVE '{logicalName.Replace("'", "''")}' TO 'C:\charm\db\{physicalName}'";
                        _logger.Info("  Adding Move -> " + move);
                        moves.Add(move);
                    }

                    // The reader was opened with CloseConnection, so closing it also closes its
                    // master connection before the restore opens its own.
                    rdr.Close();

                    var sql = $"RESTORE DATABASE CHARM FROM DISK = '{escapedFolder}' WITH " + String.Join(",", moves);
                    _logger.Info("  RestoreCommand = " + sql);

                    var result = await CharmDatabaseHelper.ExecuteScalarMaster(sql);

                    _logger.Info($"  Result = {result}");
                }
                catch (Exception ex)
                {
                    _logger.Error($"{ex.Message}");
                }
            }
            else
            {
                _logger.Error("Unable to find image");
            }

        }
    }
}
