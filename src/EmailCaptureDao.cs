/*
 * Stores captured mails and capture folders. Every public method opens its own Access, except that
 * the list Sync runs all its items over one connection. That list Sync has no transaction, so a
 * failure part way leaves the earlier items written. A mail write upserts by Id and stamps the
 * time. Reads pick one folder's rows either by sync time or by the removed flag, both through one
 * shared select prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.ServerCluster.Database;

namespace PELDEBEX.ServerCluster.Email.Capture
{
    public interface IEmailCaptureDao
    {
        EmailCapture Sync(EmailCapture emailCapture);
        void Sync(IList<EmailCapture> emailCaptureList);
        IList<EmailCapture> LoadAll(Guid emailCaptureFolderId, DateTime lastSyncTime);
        IList<EmailCapture> LoadAll(Guid emailCaptureFolderId);
    }

    public interface IEmailCaptureFolderDao
    {
        EmailCaptureFolder Get(string emailAddress, string folderName);
        EmailCaptureFolder Save(EmailCaptureFolder emailCaptureFolder);
    }

    public class EmailCaptureDao : IEmailCaptureDao
    {
        private const string m_select = "select id, email_capture_folder_id, uid, is_removed, last_sync_time from email_captures where email_capture_folder_id = @p0 and ";

        #region IEmailCaptureDao Members

        public EmailCapture Sync(EmailCapture emailCapture)
        {
            using (Access access = Access.NewAccess("EmailCaptureDao"))
            {
                return Sync(access, emailCapture);
            }
        }

        /// <summary>
        /// Items are written in list order, and each one gets its Id and time set in place, so the
        /// caller's objects show the stored values though nothing is returned.
        /// </summary>
        public void Sync(IList<EmailCapture> emailCaptureList)
        {
            using (Access access = Access.NewAccess("EmailCaptureDao"))
            {
                foreach (EmailCapture emailCapture in emailCaptureList)
                {
                    Sync(access, emailCapture);
                }
            }
        }

        /// <summary>
        /// Rows synced after lastSyncTime, removed ones included, so a client learns of deletions.
        /// </summary>
        public IList<EmailCapture> LoadAll(Guid emailCaptureFolderId, DateTime lastSyncTime)
        {
            // The comparison is strict, so a row stamped exactly at lastSyncTime is not returned.
            return Load(m_select + "last_sync_time > @p1", emailCaptureFolderId, lastSyncTime);
        }

        public IList<EmailCapture> LoadAll(Guid emailCaptureFolderId)
        {
            // Removed rows are left out here, unlike the by-time load.
            return Load(m_select + "not is_removed", emailCaptureFolderId);
        }

        #endregion

        /// <summary>
        /// Gives a new Id when empty, stamps LastSyncTime and inserts or updates the row.
        /// </summary>
        private static EmailCapture Sync(Access access, EmailCapture emailCapture)
        {
            // The passed object is changed, so the caller sees the new Id after the call; an Id it
            // set itself is kept.
            if (emailCapture.Id == Guid.Empty)
                emailCapture.Id = Guid.NewGuid();
            // Stamped on updates as well as inserts, which is what lets the later-than query find
            // rows changed since a client's last sync.
            emailCapture.LastSyncTime = DateTime.UtcNow;

            // With no column list, values go in the table's own column order: id, folder id, uid,
            // removed flag, time. When the id already exists, every other column is overwritten.
            access.Execute("insert into email_captures values (@p0, @p1, @p2, @p3, @p4) on conflict (id) do update " +
                           "set email_capture_folder_id = @p1, uid = @p2, is_removed = @p3, last_sync_time = @p4",
                emailCapture.Id, emailCapture.EmailCaptureFolderId, emailCapture.Uid, emailCapture.IsRemoved, emailCapture.LastSyncTime);
            return emailCapture;
        }

        private static IList<EmailCapture> Load(string sql, params object[] values)
        {
            using (Access access = Access.NewAccess("EmailCaptureDao"))
            {
                return access.Read(sql, r => new EmailCapture
                    {
                        Id = r.GetGuid(0),
                        EmailCaptureFolderId = r.GetGuid(1),
                        Uid = r.GetString(2),
                        IsRemoved = r.GetBoolean(3),
                        LastSyncTime = r.GetDateTime(4)
                    }, values);
            }
        }
    }

    public class EmailCaptureFolderDao : IEmailCaptureFolderDao
    {
        #region IEmailCaptureFolderDao Members

        /// <summary>
        /// The folder stored for that address and name, or null.
        /// </summary>
        public EmailCaptureFolder Get(string emailAddress, string folderName)
        {
            using (Access access = Access.NewAccess("EmailCaptureFolderDao"))
            {
                // Only id is read from the row; address and name are copied from the arguments
                // into the result.
                return access.Read("select id from email_capture_folders where email_address = @p0 and folder_name = @p1",
                    r => new EmailCaptureFolder { Id = r.GetGuid(0), EmailAddress = emailAddress, FolderName = folderName },
                    emailAddress, folderName).FirstOrDefault();
            }
        }

        /// <summary>
        /// A plain insert with no conflict clause, unlike the mail upsert above.
        /// </summary>
        public EmailCaptureFolder Save(EmailCaptureFolder emailCaptureFolder)
        {
            // Only Guid.Empty is replaced; an Id set by the caller is inserted as given.
            if (emailCaptureFolder.Id == Guid.Empty)
                emailCaptureFolder.Id = Guid.NewGuid();

            using (Access access = Access.NewAccess("EmailCaptureFolderDao"))
            {
                access.Execute("insert into email_capture_folders values (@p0, @p1, @p2)",
                    emailCaptureFolder.Id, emailCaptureFolder.EmailAddress, emailCaptureFolder.FolderName);
            }
            return emailCaptureFolder;
        }

        #endregion
    }
}
