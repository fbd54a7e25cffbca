/*
 * Returns the raw text of a fixed INI file without parsing it, or an empty string when the file is
 * missing or reading throws, with the error logged.
 */
using System;
using System.IO;
using Ixvevo.Bridge.Log;

namespace CleanStart.DeviceInfo
{
    public class RosettaStoneIniParser
    {
        private const string iniPath = @"C:\hp\BIN\RStone.INI";
        public static string ParseIni()
        {
            try
            {
                if (File.Exists(iniPath))
                {
                    return File.ReadAllText(iniPath);
                }
            }
            catch (Exception e)
            {
                CleanStartEventSource.Log.CommandError("ParseIni", e.Message);
            }

            return string.Empty;
        }
    }
}
