/*
 * The account as services handle it in memory. AccountExists fills the object from the Accounts
 * row that matches a lowercased e-mail address. SaveAccount writes it back by inserting a new row
 * or updating the row with this ID. The hash and salt are internal and are written only when set,
 * as DALAccount.PrepareAccount does, so a save after a plain load leaves the stored password
 * alone.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.DBContext;

namespace VellevanX.Core.Objects
{
    /// <summary>An account as the account services see it; stored as a row of Accounts.</summary>
    public class Account
    {
        /// <summary>
        /// Backed by short to match the row's status column, which SaveAccount casts to and
        /// AccountExists casts from.
        /// </summary>
        public enum AccountStatus : short { Temporary = 0, Active = 1, Disabled = 2 }

        public string ID { get; set; }
        public string EmailAddress { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public AccountStatus Status { get; set; }
        public bool EmailSignup { get; set; }
        public bool IsNew { get; set; }
        /// <summary>
        /// Internal, so only code in this assembly, such as DALAccount.PrepareAccount, can set it.
        /// </summary>
        internal string PasswordHash { get; set; }
        internal string PasswordSalt { get; set; }

        public static AccountToken GetDecryptedToken(string token)
        {
            return AccountToken.Decrypt(token);
        }

        public static bool IsValidEmailAddress(string email)
        {
            return Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        /// <summary>At least 6 characters, with a letter and a digit.</summary>
        public static bool IsValidPassword(string password)
        {
            // "abc123" passes and "abcdef" fails; char.IsLetter counts any Unicode letter, and a
            // null password throws.
            return password.Length >= 6 && password.Any(char.IsLetter) && password.Any(char.IsDigit);
        }

        /// <summary>Loads the account of that e-mail address into this object, if there is one.</summary>
        public bool AccountExists(string email)
        {
            using (var db = VellevanXDataContext.GetInstance())
            {
                // Matches against the stored lowercased column, so the case of the address given
                // does not matter.
                var row = db.Accounts.FirstOrDefault(a => a.emailAddressLowerCase == email.ToLower());
                if (row == null)
                    return false;
                ID = row.id;
                EmailAddress = row.emailAddress;
                FirstName = row.firstName;
                LastName = row.lastName;
                // The cast does not check range, so an unknown stored value is kept as a bare
                // number.
                Status = (AccountStatus)row.status;
                EmailSignup = row.emailSignup;
                return true;
            }
        }

        public void SaveAccount(Guid installationID, string siteID, bool isNew, bool sendWelcome, bool isAdmin, int referrer)
        {
            using (var db = VellevanXDataContext.GetInstance())
            {
                // A new row is stamped with local time; for an existing one, First throws
                // InvalidOperationException when no row has this ID.
                DBAccount row = isNew ? new DBAccount { id = ID, creationTimestamp = DateTime.Now } : db.Accounts.First(a => a.id == ID);
                row.emailAddress = EmailAddress;
                row.firstName = FirstName;
                row.lastName = LastName;
                row.status = (short)Status;
                row.emailSignup = EmailSignup;
                row.siteID = siteID;
                row.installationID = installationID;
                // AccountExists never loads the hash, so PasswordHash stays null after a plain
                // load and the stored password is kept.
                if (PasswordHash != null)
                {
                    row.passwordHash = PasswordHash;
                    row.passwordSalt = PasswordSalt;
                }
                // Only a new row is inserted; a row that was loaded is tracked by the context, so
                // SubmitChanges writes its edits.
                if (isNew)
                    db.Accounts.InsertOnSubmit(row);
                db.SubmitChanges();
            }
        }
    }
}
