/*
 * Creates and checks activation keys bound to an email address. A key interleaves a 14-digit
 * expiry timestamp, one day ahead, with a six-character salt drawn from the email, then
 * substitutes each character through RandomKeyMap. Verification reverses the substitution,
 * separates salt from timestamp, and compares the salt with one recomputed from its own email. The
 * email is the only instance state, so the same address must be used to create and to verify a
 * key.
 */
using com.evmetra.mongopro.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace com.evmetra.mongopro.Util
{
    public class VerifyUtil
    {
        private readonly string _email;
        /// <summary>
        /// Substitution table from digits and upper-case letters to single characters.
        /// VerifyActivationKey inverts it by searching values, and SingleOrDefault there relies on
        /// each value appearing once.
        /// </summary>
        private static readonly Dictionary<string, string> RandomKeyMap = new Dictionary<string, string>()
        {
            {"A","4"},
            {"B","9"},
            {"C","0"},
            {"D","6"},
            {"E","1"},
            {"F","5"},
            {"G","8"},
            {"H","2"},
            {"I","3"},
            {"J","7"},
            {"K","F"},
            {"L","S"},
            {"M","N"},
            {"N","D"},
            {"O","E"},
            {"P","Q"},
            {"Q","I"},
            {"R","U"},
            {"S","B"},
            {"T","O"},
            {"U","V"},
            {"V","Y"},
            {"W","C"},
            {"X","J"},
            {"Y","R"},
            {"Z","A"},
            {"0","Z"},
            {"1","L"},
            {"2","K"},
            {"3","W"},
            {"4","P"},
            {"5","X"},
            {"6","G"},
            {"7","T"},
            {"8","M"},
            {"9","H"}
        };

        public VerifyUtil(string email)
        {
            _email = email;
        }

        /// <summary>
        /// 產生啟動碼
        /// </summary>
        /// <returns></returns>
        public string GetActivationKey()
        {
            string result = string.Empty;
            string expireDateString = GetExpireDateString();
            char[] saltStringRandomCharArray = GetCreateActivationKeySaltString(6).ToArray();
            // The 14-character yyyyMMddHHmmss string splits into seven pairs, and salt character i
            // follows pair i. Pair 6 has no salt character, giving 20 characters with the salt at
            // indices 2, 5, 8, 11, 14 and 17.
            List<string> expireDateGroup = expireDateString.SplitInParts(2).ToList<string>();
            string mixedGeneratedString = string.Empty;
            for (int i = 0; i < expireDateGroup.Count; i++)
            {
                mixedGeneratedString += expireDateGroup[i] + (i > saltStringRandomCharArray.Length - 1 ? string.Empty : saltStringRandomCharArray[i].ToString());
            }
            // Upper-casing makes lower-case salt letters match the table keys; a character absent
            // from the table is dropped.
            foreach (char c in mixedGeneratedString.ToUpper().ToArray())
            {
                string map = string.Empty;
                if (RandomKeyMap.ContainsKey(c.ToString()))
                {
                    map = RandomKeyMap[c.ToString()];
                }
                result += map;
            }
            return result;
        }

        /// <summary>
        /// 驗證啟動碼
        /// </summary>
        /// <param name="activationKey">啟動碼</param>
        /// <returns>成功訊息</returns>
        public VerifyResult VerifyActivationKey(string activationKey)
        {
            if (string.IsNullOrEmpty(activationKey))
            {
                return new VerifyResult() { IsEmpty = true, IsEmailError = true, IsExpired = true };
            }
            string codeMapCode = string.Empty;
            activationKey = activationKey.ToUpper();
            char[] charArray = activationKey.ToCharArray();
            for (int i = 0; i < charArray.Length; i++)
            {
                if (RandomKeyMap.ContainsValue(charArray[i].ToString()))
                {
                    KeyValuePair<string, string> single = RandomKeyMap.SingleOrDefault(o => o.Value.Equals(charArray[i].ToString()));
                    codeMapCode += single.Key;
                }
            }
            string saltString = GetCreateActivationKeySaltString(6);
            char[] codeMapCharArray = codeMapCode.ToCharArray();
            string saltStringInActivationKey = string.Empty;
            // Reads indices 2, 5, 8 and onward, where GetActivationKey placed the salt; a
            // 20-character decoded key yields six characters.
            for (int i = 2; i < codeMapCharArray.Length; i += 3)
            {
                saltStringInActivationKey += codeMapCharArray[i].ToString();
            }

            string expireDateString = string.Empty;
            int saltIndex = 2;
            // Keeps the characters outside the salt positions, which is the 14 timestamp digits
            // for a generated key. A key of any other length gives a string that fails the exact
            // parse below.
            for (int i = 0; i < codeMapCharArray.Length; i++)
            {
                if (i == saltIndex)
                {
                    saltIndex += 3;
                    continue;
                }
                expireDateString += codeMapCharArray[i].ToString();
            }
            DateTime expireDate;
            // A malformed timestamp sets all three flags, the same result as an empty key.
            if (!DateTime.TryParseExact(expireDateString, "yyyyMMddHHmmss", null, System.Globalization.DateTimeStyles.None, out expireDate))
            {
                return new VerifyResult() { IsEmpty = true, IsEmailError = true, IsExpired = true };
            }
            // Both sides of the expiry test use local time. The salt comparison ignores case
            // because the key stores the salt upper-cased, while the recomputed salt keeps the
            // email's case.
            VerifyResult result = new VerifyResult()
            {
                IsEmpty = false,
                IsExpired = expireDate < DateTime.Now,
                IsEmailError = !(saltString.Equals(saltStringInActivationKey, StringComparison.CurrentCultureIgnoreCase))
            };
            return result;
        }

        /// <summary>
        /// 驗證Email格式是否正確
        /// </summary>
        /// <param name="email">Email</param>
        /// <returns>IsSuccess:執行結果</returns>
        public static bool IsEmailFormat(string email)
        {
            Regex reg = new Regex(@"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,3})+)$");
            Match match = reg.Match(email);
            return match.Success;
        }

        /// <summary>
        /// 產生失效時間的字串(yyyyMMddHHmmss)
        /// </summary>
        /// <returns>失效時間的字串(yyyyMMddHHmmss)</returns>
        private static string GetExpireDateString()
        {
            DateTime expireDate = DateTime.Now.AddDays(1);
            return expireDate.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// 產生啟動碼驗證用的SaltString
        /// </summary>
        /// <param name="length">長度</param>
        /// <returns>啟動碼驗證用的SaltString</returns>
        private string GetCreateActivationKeySaltString(int length = 6)
        {
            string result = string.Empty;
            Regex regex = new Regex(@"[A-Za-z0-9]");
            result = _email.ToCharArray()
                .Select<char, Match>(s => regex.Match(s.ToString()))
                .Where(match => match.Success)
                .Aggregate<Match, string>(result, (current, match) => current + match.Groups[0].ToString());
            if (result.Length > length)
            {
                result = result.Substring(0, length);
            }
            else
            {
                // Padding keeps the salt at six characters, so every key keeps the 20-character
                // layout.
                while (result.Length < length)
                {
                    result += "Z";
                }
            }
            return result;
        }


    }

    /// <summary>
    /// These are the flags returned by VerifyActivationKey. Download accepts a key only when all
    /// three are false.
    /// </summary>
    public class VerifyResult
    {
        public bool IsEmpty { get; set; }
        public bool IsExpired { get; set; }
        public bool IsEmailError { get; set; }
    }
}
