using System.IO;
using System.Windows.Forms;
namespace GPS
{
    /// <summary>
    /// The extension names, without the dot, of the update files: MCU firmware, data and voice.
    /// </summary>
    public struct GPS_FILE_TYPE
    {
        public string MCU_EXT_NAME;
        public string MDB_EXT_NAME;
        public string VOE_EXT_NAME;
    }

    class gps_data
    {
        /// <summary>
        /// Reads NAME=VALUE lines from config.ini beside the executable. Values are taken as they
        /// are written; other lines are passed over.
        /// </summary>
        public static GPS_FILE_TYPE READ_CONFIG_INFO()
        {
            var info = new GPS_FILE_TYPE();
            foreach (var line in File.ReadAllLines(Path.Combine(Application.StartupPath, "config.ini")))
            {
                var parts = line.Split(new[] { '=' }, 2);
                var value = parts.Length == 2 ? parts[1].Trim() : "";
                switch (parts[0].Trim())
                {
                    case "MCU_EXT_NAME": info.MCU_EXT_NAME = value; break;
                    case "MDB_EXT_NAME": info.MDB_EXT_NAME = value; break;
                    case "VOE_EXT_NAME": info.VOE_EXT_NAME = value; break;
                }
            }
            return info;
        }
    }
}
