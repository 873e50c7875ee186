/*
 * Builds and reads the log-in token: its fields are serialized to JSON, AES-encrypted under a
 * random IV, signed with HMAC-SHA256 and sent as URL-safe base64. CheckToken decrypts a token and
 * accepts it only for the installation it was issued to. Both keys are SHA-256 hashes of a purpose
 * word joined to the tokenKey setting, so after that setting changes, previously issued tokens
 * fail the MAC check.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using VellevanX.Core.Utility;

namespace VellevanX.Core
{
    public class AccountTokenToken
    {
        public string accountID { get; set; }
        public Guid installationID { get; set; }
        public string ipAddress { get; set; }
        public DateTime issued { get; set; }
    }

    /// <summary>
    /// The log-in token: its contents are encrypted and signed with keys made from the setting tokenKey,
    /// so that a changed or foreign token does not decrypt.
    /// </summary>
    public class AccountToken
    {
        public AccountTokenToken token { get; set; }

        /// <summary>
        /// The 32-byte hash serves as an AES-256 key or an HMAC key, and the two purpose words give
        /// unrelated keys for encryption and signing.
        /// </summary>
        private static byte[] Key(string purpose)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(purpose + Pilot.Access["tokenKey"]));
        }

        internal string Encrypt()
        {
            using (var aes = Aes.Create())
            using (var hmac = new HMACSHA256(Key("sign")))
            {
                aes.Key = Key("encrypt");
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(token));
                // Layout: the 16-byte IV, then the ciphertext, then the 32-byte MAC over both; '='
                // padding is stripped and '+' and '/' are swapped so the string fits in cookies
                // and URLs.
                byte[] body = aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length)).ToArray();
                return Convert.ToBase64String(body.Concat(hmac.ComputeHash(body)).ToArray()).Replace('+', '-').Replace('/', '_').TrimEnd('=');
            }
        }

        internal static AccountToken Decrypt(string text)
        {
            try
            {
                text = text.Replace('-', '+').Replace('_', '/');
                // Restores the padding that Encrypt removed: a 22-character string gets two '=' to
                // reach 24.
                byte[] all = Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
                byte[] body = all.Take(all.Length - 32).ToArray();
                using (var aes = Aes.Create())
                using (var hmac = new HMACSHA256(Key("sign")))
                {
                    // The MAC is checked before anything is decrypted; a body that is too short or
                    // a mismatched MAC gives null.
                    if (body.Length < 32 || !hmac.ComputeHash(body).SequenceEqual(all.Skip(body.Length)))
                        return null;
                    aes.Key = Key("encrypt");
                    aes.IV = body.Take(16).ToArray();
                    byte[] plain = aes.CreateDecryptor().TransformFinalBlock(body, 16, body.Length - 16);
                    return new AccountToken { token = JsonConvert.DeserializeObject<AccountTokenToken>(Encoding.UTF8.GetString(plain)) };
                }
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }

    public static class TokenHelper
    {
        public static ReturnCodes CheckToken(string token, Guid installationID, out AccountToken accountToken, out string resultXML)
        {
            accountToken = string.IsNullOrEmpty(token) ? null : AccountToken.Decrypt(token);
            // A token issued for another installation is rejected in the same way as one that
            // fails to decrypt.
            if (accountToken == null || accountToken.token.installationID != installationID)
            {
                accountToken = null;
                resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.InvalidToken);
                return ReturnCodes.InvalidToken;
            }
            resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.FAILURE);
            return ReturnCodes.SUCCESS;
        }
    }
}
