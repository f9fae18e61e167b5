/*
 * Exposes email capture settings by reading them on each access from the server configuration and
 * the local app settings. Nothing is cached. The temp folder path is built under the process's
 * current directory.
 */
#region

using System;
using System.IO;
using PELDEBEX.ServerCluster.Server.Config;

#endregion

namespace PELDEBEX.ServerCluster.Email.Capture
{
    [Serializable]
    public class EmailCaptureConfig : IEmailCaptureConfig
    {
        private readonly IEmailCaptureServerConfiguration m_emailCaptureServerConfiguration;
        private readonly ILocalAppSettingsDao m_localAppSettingsDao;

        public EmailCaptureConfig(IEmailCaptureServerConfiguration emailCaptureServerConfiguration, ILocalAppSettingsDao localAppSettingsDao)
        {
            m_emailCaptureServerConfiguration = emailCaptureServerConfiguration;
            m_localAppSettingsDao = localAppSettingsDao;
        }

        public string MailFolder
        {
            get { return m_emailCaptureServerConfiguration.MailFolder; }
        }

        public string TempFolder
        {
            // Because this is recomputed from Environment.CurrentDirectory on every read, changing
            // the working directory moves the folder. The directory is not created here.
            get { return Path.Combine(Environment.CurrentDirectory, EAP7NV0gZT660trS1x.pcnx81Bm4j3fu0jMkp.uVuswSdLg(40)); }
        }

        public int MaxInboxWorker
        {
            // Both worker limits come from local settings, so each machine can size its inbox and
            // other capture pools on its own.
            get { return m_localAppSettingsDao.MaxInboxEmailCaptureWorker; }
        }

        public int MaxOtherWorker
        {
            get { return m_localAppSettingsDao.MaxOtherEmailCaptureWorker; }
        }
    }
}
