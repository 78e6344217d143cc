using System;
using System.Text;

namespace IxneVexMail
{
    internal class LicenseValidator
    {
        /// <summary>
        /// Checks the license code against the store license.
        /// </summary>
        public void CheckLicense(string code)
        {
            switch (string.Compare(code, DecodeString("VHJ5SXQ="), StringComparison.OrdinalIgnoreCase))
            {
                case 0:
                    {
                        Windows.ApplicationModel.Store.LicenseInformation license = null;
                        try
                        {
                            license = Windows.ApplicationModel.Store.CurrentApp.LicenseInformation;
                        }
                        catch { }
                        if (license != null)
                        {
                            if (license.IsActive)
                            {
                                throw new Exception(DecodeString(""));
                            }
                        }
                        return;
                    }
                default:
                    {
                        throw new Exception(DecodeString(""));
                    }
            }
        }

        /// <summary>
        /// Validates a license code
        /// </summary>
        /// <param name="code">The license code</param>
        /// <returns>'true' if the code is valid</returns>
        public static bool ValidateKey(string code)
        {
            do
            {
                if (code == null)
                {
                    break;
                }
                if (code.Trim().Length == 54)
                {
                    string key = code.Trim();
                    string type = key[3].ToString();
                    string salt = "";
                    int[] blocked = null;
                    switch (type)
                    {
                        case "B":
                            blocked = new int[] { 65577, 2818153, 7012563, 13959485, 20906640, 43123526, 56361821, 866, 873, 57541487, 59442062, 916, 60687283, 62587839, 965, 63439820, 978, 1000 };
                            salt = DecodeString(""); break;
                        case "C":
                            blocked = new int[] { 131, 133, 221, 621 };
                            salt = DecodeString("e0RCMERDMUQwLTdBMzUtNEJEQS04MkYyLUM3NzQ4NUNFM0Q2NH0="); break;
                    }
                    return VerifyCode(key, salt, blocked);
                }
            } while (false);
            return false;
        }

        private static string DecodeString(string text)
        {
            byte[] bytes = Convert.FromBase64String(text);
            return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Checks the serial number and the checksum part of a license code
        /// </summary>
        /// <param name="code">The license code</param>
        /// <param name="salt">Text mixed into the checksum</param>
        /// <param name="blocked">Blocked serial numbers and ranges</param>
        /// <returns>'true' if the code is valid</returns>
        private static bool VerifyCode(string code, string salt, int[] blocked)
        {
            if (!IsSerialAllowed(code.Substring(15, 5), blocked))
            {
                return false;
            }
            string head = code.Substring(0, 21);
            string checksum = code.Substring(21);

            string expected = ToHex(Md5(Interleave(head, salt)));
            //Code is case-insensitive
            checksum = NormalizeDigits(checksum.ToCharArray());
            return string.Compare(checksum, expected, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Performs the MD5 hash
        /// </summary>
        /// <param name="data">Pointer to an array containing the data to be hashed</param>
        /// <returns>Hash value</returns>
        private static byte[] Md5(byte[] data)
        {
            return HashUtil.ComputeMd5(data, null);
        }

        /// <summary>
        /// Converts a byte array into a hex string
        /// </summary>
        /// <param name="data">Pointer to an array to be converted</param>
        /// <returns></returns>
        private static string ToHex(byte[] data)
        {
            var builder = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                byte value = data[i];
                builder.Append(value.ToString("X2"));
                switch (i)
                {
                    case 7:
                        builder.Append("-");
                        break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Converts all 'T', 'U' and 'V' characters into 0's in a string
        /// </summary>
        /// <param name="chars">Pointer to a character array</param>
        /// <returns>Converted string</returns>
        private static string NormalizeDigits(char[] chars)
        {
            for (int i = 0; i < chars.Length; i++)
            {
                char current = chars[i];
                switch (current)
                {
                    case 'T':
                    case 'U':
                    case 'V':
                        chars[i] = '0';
                        break;
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Interleaves the characters of two strings, appending the rest of the
        /// first string once the second one runs out
        /// </summary>
        /// <param name="first">First string</param>
        /// <param name="second">Second string</param>
        /// <returns>The merged string as UTF-8 bytes</returns>
        private static byte[] Interleave(string first, string second)
        {
            var builder = new StringBuilder();
            int secondIndex = 0;
            for (int i = 0; i < first.Length; i++)
            {
                builder.Append(first[i]);
                if (secondIndex < second.Length)
                {
                    builder.Append(second[secondIndex]);
                    secondIndex++;
                }
            }
            return Encoding.UTF8.GetBytes(builder.ToString());
        }

        /// <summary>
        /// Validates the serial number of a license code
        /// </summary>
        /// <param name="serial">5-digit string holding the serial number</param>
        /// <param name="blocked">Blocked serial numbers and ranges</param>
        /// <returns>'true' if the serial number is not blocked</returns>
        private static bool IsSerialAllowed(string serial, int[] blocked)
        {
            for (int i = 0; i < serial.Length; i++)
            {
                char digit = serial[i];
                if (digit < 48)
                {
                    return false;
                }
                if (digit > 57)
                {
                    return false;
                }
            }
            int number = int.Parse(serial);
            if (number <= 0 || number > 2000)
            {
                return false;
            }
            for (int i = 0; i < blocked.Length; i++)
            {
                if (MatchesRange(number, blocked[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks if a number is within a range or equal to some other number
        /// </summary>
        /// <param name="number">The number to compare</param>
        /// <param name="range">A single number, or a range with the lower bound in the high 16 bits and the upper bound in the low 16 bits</param>
        /// <returns>'true' if equal or within</returns>
        private static bool MatchesRange(int number, int range)
        {
            if (range <= 0xFFFF)
            {
                return number == range;
            }
            int upper = range & 0xFFFF;
            int lower = range >> 16 & 0xFFFF;
            if (number >= lower)
            {
                return number <= upper;
            }
            return false;
        }
    }
}
