/*
 * Loads BDOService.ini from the application's base directory the first time Instance is read, then
 * answers every getter from that one parsed copy. The getters read the InstallSettings and BDOApi
 * sections.
 */
using IniParser;
using System;

namespace BDOService
{
    public sealed class AppConfig
    {
        private static AppConfig m_oInstance = null;
        

        IniParser.Model.IniData data;

        private AppConfig()
        {
            data = new FileIniDataParser().ReadFile(AppDomain.CurrentDomain.BaseDirectory + "\\BDOService.ini");
        }
        public static AppConfig Instance
        {
            get
            {
                if (m_oInstance == null)
                {
                    m_oInstance = new AppConfig();
                }
                return m_oInstance;
            }
        }

        public string getMonitoringPath()
        {
            return data["InstallSettings"]["BDOPath"];


        }
        public string getApiPath()
        {
            return data["BDOApi"]["url"];
        }
        public string getTestApiPath()
        {
            return data["BDOApi"]["testUrl"];
        }

        public bool getTestApi()
        {
            try
            {
                // Boolean.Parse accepts only "true" or "false", in any letter case. Any other
                // text, or a missing key, throws; the exception is logged and the method returns
                // false.
                return Boolean.Parse(data["BDOApi"]["test"]);
            }
            catch (Exception ex)
            {
                Logger.Log("[getTestApi]" + ex.Message);
                return false;
            }
        }
    }
}
