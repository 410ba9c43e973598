/*
 * Holds the database folder and the free-space percentage in static fields. Each getter reads its
 * value again from the settings ini file on every call and overwrites the field.
 */
using System;
using MELTALIX.Search.ObjectDB;

namespace DeepSearchServer.Background.Core
{
    class DeepSearchSrvGlobals
    {
        public static string DatabaseFolder = $@"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\VIVOTEK Inc\Milestone\ObjectMetaInfo";
        /// <summary>
        /// Stays at 10 until GetKeepFreeSpacePercentage first reads the setting.
        /// </summary>
        public static int KeepFreeSpacePercentage = 10;

        public static string GetDatabaseFolder()
        {
            var iniMgr = new SettingsIniManager();
            DatabaseFolder= iniMgr.GetDatabasePath();
            return DatabaseFolder;
        }

        public static int GetKeepFreeSpacePercentage()
        {
            var iniMgr = new SettingsIniManager();
            KeepFreeSpacePercentage = iniMgr.GetFreeSpacePercentage();
            return KeepFreeSpacePercentage;
        }
    }
}
