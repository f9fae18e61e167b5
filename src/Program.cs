using System;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using log4net;
using log4net.Config;
using PELDEBEX.ServerCluster.Database;
using PELDEBEX.ServerCluster.Server.Config;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    /// <summary>
    /// Starts the service: publishes the MailPool over remoting, runs MailPoolMonitor and logs the
    /// capture config and the account lists; Enter stops it.
    /// </summary>
    public static class Program
    {
        private static readonly ILog m_logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void Main()
        {
            BasicConfigurator.Configure();
            var localAppSettingsDao = new LocalAppSettingsDao();
            var accountDao = new AccountDao();

            // One pool for every client and the server, so CheckOut and CheckIn agree.
            var mailPool = new MailPool(new EmailCaptureDao(), new EmailCaptureFolderDao(), new SessionDao(), localAppSettingsDao);
            ChannelServices.RegisterChannel(new TcpChannel(int.Parse(ConfigurationManager.AppSettings["MailPoolPort"])), false);
            RemotingServices.Marshal(mailPool, "MailPool");

            var mailPoolMonitor = new MailPoolMonitor(accountDao, mailPool);
            mailPoolMonitor.Start();

            var config = new EmailCaptureConfig(new EmailCaptureServerConfiguration(), localAppSettingsDao);
            m_logger.InfoFormat("MailFolder: {0}, TempFolder: {1}, MaxInboxWorker: {2}, MaxOtherWorker: {3}",
                config.MailFolder, config.TempFolder, config.MaxInboxWorker, config.MaxOtherWorker);

            // The capture workers that would use these lists are not part of this program.
            var accountService = new AccountService(accountDao);
            accountService.BufferedEvent += (sender, e) =>
                {
                    m_logger.Info("IMAP and POP accounts: " + string.Join(", ", accountService.LoadAllImapAndPopAccount().Select(a => a.EmailAddress)));
                    m_logger.Info("Google sync accounts: " + string.Join(", ", accountService.LoadAllGoogleSyncAccount().Select(a => a.EmailAddress)));
                };

            Console.ReadLine();
            mailPoolMonitor.Stop();
        }
    }
}
