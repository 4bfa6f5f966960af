using System;
using System.Configuration;

namespace Torritix.Services.PHome.Setting
{
    /// <summary>
    /// Settings read from the host program's appSettings (App.config).
    /// </summary>
    public class Settings
    {
        private static string SchedulerThreadPoolKey = "SchedulerThreadPool";

        private static Settings m_Settings;

        public static Settings GetInstance()
        {
            if (m_Settings == null)
            {
                m_Settings = new Settings();
            }
            return m_Settings;
        }

        /// <summary>
        /// Number of Quartz worker threads.
        /// </summary>
        public int SchedulerThreadPool
        {
            get { return Int32.Parse(ConfigurationManager.AppSettings[SchedulerThreadPoolKey]); }
        }
    }
}
