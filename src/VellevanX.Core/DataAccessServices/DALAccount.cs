/*
 * Account data access. PrepareAccount sets an Account's ID, IsNew flag, salt and hash in memory
 * only, and Account.SaveAccount then writes them, so PrepareAccount has to run first. The account
 * ID comes from a decrypted temporary token that still matches an Accounts row, or else from a
 * fresh GUID. School relationships are upserted with raw SQL and read back as an XML string.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using VellevanX.Core.DBContext;
using VellevanX.Core.Objects;

namespace VellevanX.Core.DataAccessServices
{
    public class DALAccount
    {
        public string GetEncryptedToken(AccountToken token)
        {
            return token.Encrypt();
        }

        /// <summary>
        /// Hashes UTF-8 of salt followed by password with one SHA-256 pass, giving 32 bytes that
        /// Base64 turns into a 44-character string; for example, salt "ab" and password "x" hash
        /// the bytes of "abx".
        /// </summary>
        internal static string HashPassword(string password, string salt)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + password)));
        }

        /// <summary>
        /// Readies account for saving with that e-mail address and password: a new account, or the temporary
        /// account that tempToken belongs to. A tempToken that is not valid answers InvalidToken.
        /// </summary>
        public ReturnCodes PrepareAccount(string tempToken, string email, string password, Account account, bool isAdmin)
        {
            if (!string.IsNullOrEmpty(tempToken))
            {
                AccountToken token = AccountToken.Decrypt(tempToken);
                if (token == null)
                    return ReturnCodes.InvalidToken;
                using (var db = VellevanXDataContext.GetInstance())
                {
                    // A token that decrypts can still name an account that no longer has a row;
                    // that case also answers InvalidToken, before the account object is changed.
                    if (!db.Accounts.Any(a => a.id == token.token.accountID))
                        return ReturnCodes.InvalidToken;
                }
                // IsNew false marks the object as an existing row, which keeps the ID that the
                // token names.
                account.ID = token.token.accountID;
                account.IsNew = false;
            }
            else
            {
                // With no token the ID is a new GUID string in the default hyphenated "D" format.
                account.ID = Guid.NewGuid().ToString();
                account.IsNew = true;
            }
            // A fresh 32-hex-digit salt on every call, so preparing the same password twice gives
            // different hashes; the salt has to be saved with the hash or the hash cannot be
            // checked again.
            account.PasswordSalt = Guid.NewGuid().ToString("N");
            account.PasswordHash = HashPassword(password, account.PasswordSalt);
            return ReturnCodes.OK;
        }

        public bool SetAccountRelationship(string accountID, int schoolID, string relationship)
        {
            using (var db = VellevanXDataContext.GetInstance())
            {
                // Returns false and writes nothing when the school row is missing; the int ID is
                // widened to long to match the query parameter.
                if (db.Scalar("SELECT 1 FROM \"Schools\" WHERE id = @p0", (long)schoolID) == null)
                    return false;
                // ON CONFLICT keeps one row per account and school and overwrites its
                // relationship, so calling again with a new value replaces it; PostgreSQL needs a
                // unique constraint on (accountID, schoolID) for this target. The scalar result is
                // not used.
                db.Scalar("INSERT INTO \"AccountRelationships\" (\"accountID\", \"schoolID\", relationship) VALUES (@p0, @p1, @p2) "
                    + "ON CONFLICT (\"accountID\", \"schoolID\") DO UPDATE SET relationship = @p2", accountID, (long)schoolID, relationship);
                return true;
            }
        }

        public string GetAccountRelationships(string accountID)
        {
            using (var db = VellevanXDataContext.GetInstance())
            {
                // Produces
                // <relationships><relationship><schoolID/><schoolName/><type/></relationship>…</relationships>
                // ordered by school name, with the relationship column under <type>; no rows gives
                // "<relationships />", and DisableFormatting leaves out whitespace between
                // elements.
                return new XElement("relationships",
                    db.Query<Relationship>("SELECT r.\"schoolID\", s.name AS \"schoolName\", r.relationship FROM \"AccountRelationships\" r "
                        + "JOIN \"Schools\" s ON s.id = r.\"schoolID\" WHERE r.\"accountID\" = @p0 ORDER BY s.name", accountID)
                    .Select(r => new XElement("relationship",
                        new XElement("schoolID", r.schoolID),
                        new XElement("schoolName", r.schoolName),
                        new XElement("type", r.relationship)))).ToString(SaveOptions.DisableFormatting);
            }
        }

        /// <summary>
        /// Result shape for the query above, whose s.name column is aliased to "schoolName" to
        /// match this property.
        /// </summary>
        private class Relationship
        {
            public long schoolID { get; set; }
            public string schoolName { get; set; }
            public string relationship { get; set; }
        }
    }
}
