/*
 * Maps a queued e-mail row; QueueEmail saves the instance through its own short-lived data context
 * and commits at once.
 */
using System;
using System.Data.Linq.Mapping;

namespace VellevanX.Core.DBContext
{
    /// <summary>An e-mail waiting in the queue table for the mail sender.</summary>
    [Table(Name = "UserEmails")]
    public class UserEmail : Entity
    {
        /// <summary>
        /// Filled in by the database on insert and written back into this object by SubmitChanges.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true)] public long pk { get; set; }
        [Column] public string fromAddress { get; set; }
        [Column] public string senderAddress { get; set; }
        [Column] public string toAddresses { get; set; }
        [Column] public string subject { get; set; }
        [Column] public string bodyText { get; set; }
        [Column] public bool htmlBody { get; set; }
        [Column] public string emailType { get; set; }
        [Column] public DateTime creationTimestamp { get; set; }
        [Column] public DateTime? sendAt { get; set; }

        public void QueueEmail()
        {
            using (var db = VellevanXDataContext.GetInstance())
            {
                db.UserEmails.InsertOnSubmit(this);
                // Committed immediately and separately from any context the caller may be using.
                db.SubmitChanges();
            }
        }
    }
}
