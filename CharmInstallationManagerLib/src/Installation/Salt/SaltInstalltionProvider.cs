/*
 * Finds the Salt minion id in the minion config file. GetInfo scans for the first line whose
 * trimmed text starts with id:, ignoring case, and returns the rest of that line trimmed. A
 * missing file, no matching line or any exception all give an empty SaltId.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace CharmInstallationManagerLib.Installation.Salt
{
    public class SaltInstalltionProvider
    {
        public const string SaltConfigFilePath = @"C:\salt\conf\minion";

        public async Task<SaltInstallaltionInfo> GetInfo()
        {
            var ret = new SaltInstallaltionInfo();
            try
            {
                if (!File.Exists(SaltConfigFilePath))
                {
                    return ret;
                }

                using (StreamReader file = File.OpenText(SaltConfigFilePath))
                {
                    while (!file.EndOfStream)
                    {
                        var line = await file.ReadLineAsync();
                        if (line != null)
                        {
                            line = line.Trim();
                            if (line.ToLower().StartsWith("id:"))
                            {
                                // For example, the line "  ID:  web01 " becomes web01, while a
                                // commented line starting with #id: does not match.
                                ret.SaltId = line.Substring(3).Trim();
                                return ret;
                            }
                        }
                    }
                }


            }
            catch (Exception)
            {
            }

            return ret;
        }
    }
}
