/*
 * Numeric result codes for the services, and the XML envelope that carries one with optional
 * content.
 */
namespace VellevanX.Core
{
    public enum ReturnCodes
    {
        SUCCESS = 0,
        /// <summary>
        /// Success and OK are aliases of 0 and compare equal to SUCCESS; ToString on 0 may return
        /// any of the three names.
        /// </summary>
        Success = SUCCESS,
        OK = SUCCESS,
        FAILURE = 1,
        UnknownError = 2,
        ActionFailed = 3,
        InvalidToken = 10,
        InvalidEmailAddress = 11,
        EmailAddressTemporary = 12,
        InvalidPassword = 13,
        AYB_NOT_ALLOWED = 20,
        SUCCESS_INVALID_TOKEN_NEW_INCLUDED = 21,
        Properties_do_not_match_their_domain_validation = 30,
        CPS_CALL_COMPLETION_ERROR_1 = 40,
        CPS_CALL_COMPLETION_ERROR_2 = 41,
        kUserMustLogin_AccountServices_InvalidAccountTokenForUpdate = 100,
        kAccountAccessFailureDetail_AccountServices_PasswordFailed = 101,
        kTechnicalError_InternalServer_UndefinedError = 500,
    }

    public static class ReturnCodesHelper
    {
        public static string BuildResultXML(ReturnCodes code, string content = null)
        {
            // The code is written as its number, so BuildResultXML(InvalidToken) yields "<?xml
            // version=\"1.0\"?><ServiceResult><Result>10</Result></ServiceResult>". Content is
            // inserted without escaping and must already be well-formed XML; null adds nothing.
            return "<?xml version=\"1.0\"?><ServiceResult><Result>" + (int)code + "</Result>" + content + "</ServiceResult>";
        }
    }
}
