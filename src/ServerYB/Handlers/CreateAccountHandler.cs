/*
 * Registers a temporary account from request parameters. The email and password are checked first.
 * Each check writes its own return code to the response when it fails, and the short-circuit &&
 * stops at the first failure. DALAccount.PrepareAccount must then return OK for the given
 * tempToken. Only then are the names, email, signup flag and Temporary status set and the account
 * saved; any other result reports InvalidToken.
 */
using System.Web;
using System.Drawing.Imaging;

using VellevanX.Core;
using VellevanX.Core.Objects;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.DBContext;

namespace ServerYB.Handlers
{
    public class CreateAccountHandler : HandlerBase<ServerYB.Model.Account>
    {
        protected override void UpdateResponse(HttpContext context)
        {
            string email = parameter["email"];
            string password = parameter["password"];
            string tempToken = parameter["tempToken"];
            string firstName = parameter["firstName"];
            string lastName = parameter["lastName"];
            string siteID = parameter["siteID"];

            // A missing or non-numeric emailSignup keeps 1. Any parsed value other than 1, such as
            // 0 or 2, turns signup off at the assignment below.
            int emailSignup = 1;  //This determines the default value of this setting

            Account account = new Account();
            DALAccount dal = new DALAccount();

            int parsedSignup;
            if (int.TryParse(parameter["emailSignup"], out parsedSignup))
                emailSignup = parsedSignup;

            if (IsValidEmail(email, account) && IsValidPassword(password))
            {
                if (dal.PrepareAccount(tempToken, email, password, account, false) == ReturnCodes.OK)
                {
                    account.EmailAddress = email;
                    account.FirstName = firstName;
                    account.LastName = lastName;
                    account.Status = Account.AccountStatus.Temporary;
                    account.EmailSignup = emailSignup == 1;

                    account.SaveAccount(Global.InstallationID, siteID, account.IsNew, false, false, 0);
                }
                else
                {
                    response.returnCode = ReturnCodes.InvalidToken;
                }
            }
        }

        /// <summary>
        /// Rejects empty addresses, malformed addresses, and addresses of existing temporary
        /// accounts. An existing account with any other status passes this check.
        /// </summary>
        private bool IsValidEmail(string email, Account account)
        {
            if (string.IsNullOrEmpty(email))
            {
                response.returnCode = ReturnCodes.UnknownError;
                response.message = "Cannot register an empty e-mail address";
                return false;
            }

            if (!Account.IsValidEmailAddress(email))
            {
                response.returnCode = ReturnCodes.InvalidEmailAddress;
                return false;
            }

            // AccountExists is called on the same instance that is later handed to PrepareAccount,
            // and Status is read right after it, so the status tested is whatever that call leaves
            // on the instance.
            if (account.AccountExists(email) && account.Status == Account.AccountStatus.Temporary)
            {
                response.returnCode = ReturnCodes.EmailAddressTemporary;
                return false;
            }

            return true;
        }

        /// <summary>
        /// An empty password gets UnknownError with a message. A password that
        /// Account.IsValidPassword rejects gets InvalidPassword with no message.
        /// </summary>
        private bool IsValidPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                response.returnCode = ReturnCodes.UnknownError;
                response.message = "Password cannot be blank";
                return false;
            }

            if (!Account.IsValidPassword(password))
            {
                response.returnCode = ReturnCodes.InvalidPassword;
                return false;
            }

            return true;
        }
    }
}
