/*
 * Gets the capture service's settings from two sources. Worker limits and the download-from-server
 * switch come from the local_app_settings table, and the mail folder path comes from appSettings.
 * Nothing is cached: every property get opens a new connection or does a new config lookup.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using PELDEBEX.ServerCluster.Database;

namespace PELDEBEX.ServerCluster.Server.Config
{
    public interface ILocalAppSettingsDao
    {
        bool DownloadEmailFromServer { get; }
        int MaxInboxEmailCaptureWorker { get; }
        int MaxOtherEmailCaptureWorker { get; }
    }

    public interface IEmailCaptureServerConfiguration
    {
        string MailFolder { get; }
    }

    /// <summary>
    /// Each get reads the one local_app_settings row, so changes show up at once.
    /// </summary>
    [Serializable]
    public class LocalAppSettingsDao : ILocalAppSettingsDao
    {
        public bool DownloadEmailFromServer
        {
            get { return Read(r => r.GetBoolean(0)); }
        }

        public int MaxInboxEmailCaptureWorker
        {
            get { return Read(r => r.GetInt32(1)); }
        }

        public int MaxOtherEmailCaptureWorker
        {
            get { return Read(r => r.GetInt32(2)); }
        }

        /// <summary>
        /// Maps the row with the given column reader. Single throws when the table has zero rows or
        /// more than one, so the table must hold exactly one row.
        /// </summary>
        private static T Read<T>(Func<IDataRecord, T> map)
        {
            using (Access access = Access.NewAccess("LocalAppSettingsDao"))
            {
                return access.Read("select download_email_from_server, max_inbox_email_capture_worker, max_other_email_capture_worker from local_app_settings", map).Single();
            }
        }
    }

    /// <summary>
    /// Reads appSettings "MailFolder".
    /// </summary>
    [Serializable]
    public class EmailCaptureServerConfiguration : IEmailCaptureServerConfiguration
    {
        public string MailFolder
        {
            // Gives null when appSettings has no MailFolder key.
            get { return ConfigurationManager.AppSettings["MailFolder"]; }
        }
    }
}
