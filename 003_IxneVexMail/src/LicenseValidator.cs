/*
 * Validates a license code and enforces trial limits, throwing an exception whenever use is
 * refused. ValidateLicense first looks the code up, by its SHA-1 hex digest, in a table of
 * time-limited keys that each open a window of about two months. Any other code must equal a fixed
 * evaluation code, and then the age of the running assembly's file sets the restrictions. If that
 * file's path can't be read, a calendar window is used instead. The static IsValidLicenseKey is a
 * separate check: it tests the format, serial number and MD5-derived suffix of a 54-character key,
 * and ValidateLicense does not call it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Security.Cryptography;
using System.IO;

internal class LicenseValidator
{
    /// <summary>
    /// Hashes the UTF-8 bytes of the code and hex-encodes the digest for use as a lookup key into
    /// timeLimitedKeys, so the text it produces must match that table's key format exactly.
    /// </summary>
    private string ComputeSha1Hex(string value)
    {
        byte[] data = System.Text.Encoding.UTF8.GetBytes(value);
        using (SHA1 sha1 = SHA1.Create())
        {
            byte[] hash = sha1.ComputeHash(data, 0, data.Length);
            return HexCodec.EncodeToString(hash, 0, hash.Length, true);
        }
    }
    /// <summary>
    /// Has three outcomes. It returns false when the code is not in the table, returns true when
    /// the current time is inside that key's window, and throws when the key is listed but the time
    /// is outside its window, so a listed key never falls through to the evaluation-code path.
    /// </summary>
    private bool CheckTimeLimitedKey(string licenseCode)
    {
        int monthHash;
        string hashKey = ComputeSha1Hex(licenseCode);
        if (timeLimitedKeys.ContainsKey(hashKey)==false)
        {
            return false;
        }
        DateTime epoch = new DateTime(2025, 3, 1, 0, 0, 0);
        monthHash = timeLimitedKeys[hashKey];
        // For a table value m, the window opens on day 15 of the month m-1 months after the epoch
        // and closes at 23:59:59 on day 21 of the month m+1 months after it. For example, m=3 runs
        // from the 15th of epoch month +2 to the 21st of epoch month +4.
        DateTime now = epoch.AddMonths(monthHash - 1);
        DateTime startTime = new DateTime(now.Year, now.Month, 15, 0, 0, 0);
        DateTime endDateMax = epoch.AddMonths(monthHash + 1);
        DateTime endTime = new DateTime(endDateMax.Year, endDateMax.Month, 21, 23, 59, 59);
        // Compares UtcNow against DateTimes built without a Kind, so the bounds are read as UTC.
        if (!((DateTime.UtcNow >= startTime && DateTime.UtcNow <= endTime)))
        {
            throw new Exception(DecodeBase64("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
        }
        return true;
    }
    /// <summary>
    /// Returns quietly only for a time-limited key in its window, or for the fixed evaluation code,
    /// compared case-insensitively, when it also passes the trial restrictions. Every other code
    /// throws.
    /// </summary>
    public void ValidateLicense(string licenseCode)
    {
        if (CheckTimeLimitedKey(licenseCode) == true)
        {
            return;
        }
        if (string.Compare(licenseCode, DecodeBase64("VHJ5SXQ="), true) != 0)
        {
            throw new Exception(DecodeBase64("SW52YWxpZCBsaWNlbnNlIGNvZGUhIEZvciBldmFsdWF0aW9uIHVzYWdlLCBwbGVhc2UgdXNlICJUcnlJdCIgYXMgdGhlIGxpY2Vuc2UgY29kZSE="));
        }
        string binaryFile = "";
        // If the assembly location can't be read, binaryFile stays empty, and
        // CheckTrialRestrictions then falls back to the calendar cutoff check instead of the
        // file-age check.
        try
        {
            binaryFile = GetAssemblyLocation();
        }
        catch (Exception)
        {
            
        }
        CheckTrialRestrictions(binaryFile);
    }
    /// <summary>
    /// Uses local time with strict bounds. It returns true only after midnight of day 1 of month 6
    /// and before day 21 of month 12 of the current year, so midnight of the first day itself
    /// returns false.
    /// </summary>
    private bool IsWithinCutoffPeriod()
    {
        DateTime currentDate = System.DateTime.Now;
        int year = currentDate.Year;

        if (currentDate > new DateTime(year, 6, 1) &&
            currentDate < new DateTime(year, 12, 21))
        {
            return true;
        }

        return false;
    }
    private void CheckTrialFileAge(string filePath)
    {
        if (filePath.Length == 0)
        {
             if (IsWithinCutoffPeriod() == true)
            {
                throw new Exception(DecodeBase64("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
            }
            return;
        }
        DateTime now = System.DateTime.Now;
        FileInfo info = new FileInfo(filePath);
        DateTime writeTime = info.LastWriteTime;

        if (writeTime > now.AddDays(3))
        {
            throw new Exception(DecodeBase64("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
        }
        int days = (int)now.Subtract(writeTime).TotalDays;
        if (days > 35)
        {
            throw new Exception(DecodeBase64("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
        }
    }
    /// <summary>
    /// Treats the assembly file's last write time as the trial start. Ages are whole days,
    /// truncated. Over 180 days always throws. From 121 to 180 days, use fails during hours 10 and
    /// 11. From 61 to 120 days, it fails during hour 11 only. For example, at 90 days hour 10
    /// passes and hour 11 throws, while at 150 days hour 10 throws in the first block.
    /// </summary>
    private void CheckTrialRestrictions(string filePath)
    {
        if (filePath.Length == 0)
        {
             if (IsWithinCutoffPeriod() == true)
            {
                throw new Exception(DecodeBase64("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
            }
            return;
        }

        DateTime now = System.DateTime.Now;
        FileInfo info = new FileInfo(filePath);
        // For a path that doesn't exist, FileInfo reports a write time in the year 1601, which
        // makes the age exceed 180 days and throw.
        DateTime writeTime = info.LastWriteTime;
        // A write time more than three days ahead of now is refused. Smaller future offsets give a
        // days value of zero or below, which passes every tier.
        if (writeTime > now.AddDays(3))
        {
            throw new Exception(DecodeBase64("VHJpYWwgVmVyc2lvbiBFeHBpcmVkIQ=="));
        }
        TimeSpan ts = now.Subtract(writeTime);

        int days = (int)ts.TotalDays;
        var week = now.DayOfWeek;
        int hour = now.Hour;

        if (days <= 180)
        {
            if (days > 120)
            {
                if (hour == 10 || hour == 11)
                {
                    throw new Exception(DecodeBase64("VHJpYWwgdmVyc2lvbiBkb2Vzbid0IHdvcmsgZnJvbSAxMDowMCAtIDExOjU5IEFNIQ=="));
                }
            }
        }
        else
        {
             throw new Exception(DecodeBase64("SW52YWxpZCB0cmlhbCBjb2RlLCBwbGVhc2UgZ2V0IHRoZSB0cmlhbCBjb2RlIGZyb20gaHR0cHM6Ly93d3cuZW1haWxhcmNoaXRlY3QubmV0L2VhZ2V0bWFpbC90cmlhbGNvZGU="));
        }

        if (days > 60)
        {
            if (hour == 11)
            {
                throw new Exception(DecodeBase64("VHJpYWwgdmVyc2lvbiBkb2Vzbid0IHdvcmsgZnJvbSAxMTowMCAtIDExOjU5IEFNIQ=="));
            }
        }
    }
    /// <summary>
    /// Checks that the trimmed key is exactly 54 characters. The character at index 3 then selects
    /// the generation's secret and its revoked-serial list. Any other character leaves the secret
    /// empty, and VerifyLicenseKey then returns false.
    /// </summary>
    public static bool IsValidLicenseKey(string licenseCode)
    {
        if (licenseCode == null || licenseCode.Trim().Length != 54)
        {
            return false;
        }

        string licKey = licenseCode.Trim();
        char gen = licKey[3];
        int[] days = new int[0];
        string key = "";
        if (gen == 'C')
        {
            // Entries above 65535 are packed ranges. 65550 is 1<<16|14, covering serials 1–14.
            // 1048675 covers 16–99. 6620335 is 101<<16|1199, covering 101–1199. The remaining
            // entries are single serials.
            days = new int[] { 65550, 1048675, 6620335, 1394, 1450, 1490, 1498 };
            key = DecodeBase64("e0RCMERDMUQwLTdBMzUtNEJEQS04MkYyLUM3NzQ4NUNFM0Q2NH0=");
        }
        else if (gen == 'D')
        {
            days = new int[] { 81 };
            key = DecodeBase64("ezdDREMxOTBELTg5RTgtNDMyRS04RDhDLURBNTY5NTMxNjg2QX0=");
        }
        else if (gen == 'E')
        {
            days = new int[0];
            key = DecodeBase64("e0RFRjhCMUM1LUFFQTktNEJDRC1BMEM0LUJBOENFRkFCRjgyRX0=");
        }
        else if (gen == 'F')
        {
            days = new int[0];
            key = DecodeBase64("ezM0MUQ3MzRBLUU1MUQtNEQzQy1CMjRDLTUxNUY4RDk3RkVCNX0=");
        }
        return VerifyLicenseKey(licKey, key, days);
    }
    private string GetAssemblyLocation()
    {
        return System.Reflection.Assembly.GetAssembly(this.GetType()).Location;
    }
    private static string DecodeBase64(string value)
    {
        byte[] data = Convert.FromBase64String(value);
        return System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
    }
    /// <summary>
    /// The serial sits at characters 15–19. The first 21 characters, interleaved with the secret
    /// and hashed with MD5, must reproduce the last 33 characters. That suffix is 32 hex digits
    /// plus one dash, which makes up the full 54.
    /// </summary>
    private static bool VerifyLicenseKey(string licenseKey, string key, int[] revokedSerials)
    {
        if (IsSerialAllowed(licenseKey.Substring(15, 5), revokedSerials) == false)
        {
            return false;
        }
        if (key.Length == 0)
        {
            return false;
        }
        string licStr = licenseKey.Substring(0, 21);
        string licStr2 = licenseKey.Substring(21);
        string licStr3 = ToHexString(HashBytes(InterleaveKey(licStr, key)));
        licStr2 = NormalizeChars(licStr2.ToCharArray());
        // Case-insensitive, so lowercase hex in the key also matches.
        if (string.Compare(licStr2, licStr3, true) == 0)
        {
            return true;
        }
        return false;
    }
    private static byte[] HashBytes(byte[] data)
    {
        return System.Security.Cryptography.MD5.HashData(data);
    }
    /// <summary>
    /// Emits uppercase two-digit hex for each byte and inserts a dash after the eighth byte. A
    /// 16-byte MD5 hash therefore gives 16 digits, a dash, then 16 more digits.
    /// </summary>
    private static string ToHexString(byte[] data)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        for (int i = 0; i < data.Length; ++i)
        {
            byte b = data[i];
            sb.Append(b.ToString("X2"));
            if (i == 7)
            {
                sb.Append("-");
            }
        }
        return sb.ToString();
    }
    /// <summary>
    /// Replaces every 'T', 'U' or 'V' with '0'. It changes the passed array in place, and the
    /// caller passes a fresh ToCharArray copy.
    /// </summary>
    private static string NormalizeChars(char[] chars)
    {
        for (int i = 0; i < chars.Length; ++i)
        {
            char a = chars[i];
            if ((a == 'T') || (a == 'U') || (a == 'V'))
            {
                chars[i] = '0';
            }
        }
        return new string(chars);
    }

    /// <summary>
    /// Alternates the characters of value and key while key lasts, then appends the rest of value
    /// alone. For example, value "ABC" with key "xy" gives "AxByC". Characters of key beyond
    /// value's length are dropped.
    /// </summary>
    private static byte[] InterleaveKey(string value, string key)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        for (int i = 0, j = 0; i < value.Length; ++i, ++j)
        {
            sb.Append(value[i]);
            if (j >= key.Length)
            {
                continue;
            }
            sb.Append(key[j]);
        }
        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Accepts only ASCII digits, so int.Parse can't throw, and five digits can't overflow. It then
    /// requires a value from 1 to 2000 that matches no revoked entry. For example, "00042" becomes
    /// 42 and passes unless it is revoked.
    /// </summary>
    private static bool IsSerialAllowed(string serialText, int[] revokedSerials)
    {
        for (int i = 0; i < serialText.Length; ++i)
        {
            if (serialText[i] < '0' || serialText[i] > '9')
            {
                return false;
            }
        }

        int val = int.Parse(serialText);
        if (val > 2000 || val <= 0)
        {
            return false;
        }

        for (int i = 0; i < revokedSerials.Length; ++i)
        {
            if (MatchesSerial(val, revokedSerials[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Puts min in the high 16 bits and max in the low 16 bits. Equal bounds give the plain value,
    /// which MatchesSerial reads as a single serial because it is at most 65535.
    /// </summary>
    private static int PackRange(int min, int max)
    {
        if (min == max)
        {
            return min;
        }
        return (min << 16) | max;
    }
    /// <summary>
    /// Values up to 65535 are exact serials. Larger values are unpacked into min and max,
    /// inclusive. For example, 1048675 gives min 16 and max 99, so serial 50 matches.
    /// </summary>
    private static bool MatchesSerial(int serial, int range)
    {
        if (range <= 65535)
        {
            return serial == range;
        }

        int max = range & 65535;
        int min = (range >> 16) & 65535;
        if (serial >= min && serial <= max)
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Maps the SHA-1 hex digest of each time-limited code to its month offset from the epoch, from
    /// 0 to 119. The dictionary uses the default case-sensitive string comparer, so a lookup
    /// succeeds only if ComputeSha1Hex produces lowercase hex like these keys.
    /// </summary>
    static private Dictionary<string, int> timeLimitedKeys = new Dictionary<string, int>()
    {
        {"2ee097f79a4b526385708cee4626b84cdc922306", 0},
        {"b53ba2c8346ff55988e1d9da112dd912c0daf193", 1},
        {"9d4922d9b4375d7e11e1d0ed767e06cd2026c3d4", 2},
        {"f29104cecefac692aba4b246ec824cf9fc08b455", 3},
        {"bc78c869164450b244d621dc909f477b64d06568", 4},
        {"e4a076506fb1b703318d67bfb5829209dd703e82", 5},
        {"c4ae144268cc2b05e59bd1fb234b8a5e3f2ccd76", 6},
        {"64edc15ceca90f1372e347c043435eb35c530995", 7},
        {"0a7f2e3ed5b6a980508eac394cb63aeac03c110b", 8},
        {"ae349eed607dfebef77707f4651e9f0a7b6ca066", 9},
        {"13429a97490a96d0c87f52af3915cad8ae6596bd", 10},
        {"43096e66637d1e98defd88312f45aef568213443", 11},
        {"502a5c3eb3b0e6383dd1ede09581a1f4cae0a72f", 12},
        {"c753af9c34eda7ff3060d2e929805ccad0b64c3c", 13},
        {"acd74c6edfbda8adeff6e81d5c0d111320489e43", 14},
        {"2f4758dc267731a67a0ef1e4332ef90f46eaa14c", 15},
        {"b8c145bb376e9653736dcf6126ec41d3b36f9973", 16},
        {"e89e3ec38cfa408da7d303b6a3364ecf98fa1ccf", 17},
        {"0b448fe436e0d24f84382d518db83c7db607323e", 18},
        {"2f18701e72040e46832f9ea4a8c39066a167e871", 19},
        {"51eb80fc5d2d4c87247ccf8e07779188d7ec8065", 20},
        {"b63bb0ba7947dc00effe88f45930224f29ebcddd", 21},
        {"bab023a570252fca7a6d8c824d7bb114aff20000", 22},
        {"f82aca1bc7c1cc58bcb5e492f4510aab3082e51b", 23},
        {"e6e47997e4b4938e8f48b37b11faaf5c97dc5e4e", 24},
        {"f8e34d12fa0321194c606ff05aef5782fd0948d7", 25},
        {"d52fbca10741d97b905710e9f2e3a924b5c8847d", 26},
        {"4052e1c626fb7455fcc01ce311392fab4e9f356a", 27},
        {"7d3f0176c17c2f4710e1fb32da0ed92421d2dd93", 28},
        {"1b5901dc43e3048fbeb687cf90b2f48965a04a6e", 29},
        {"37fbe12505abecbe506b242fefac9258ea53f738", 30},
        {"ff113c4437f688e190df04a772753bc51f2daeba", 31},
        {"8948ec73868094b59178ae35aa2fb3fe6f09f8a4", 32},
        {"d6e479291e6fdc39abf9877a3f4f5268d6bf13b1", 33},
        {"7cfc6feda540e441db57ebcdf1822e16859ee1a2", 34},
        {"efc78b7a63266446ada5b80a2c6cc1446ae6f68e", 35},
        {"83c79482954363b6f4f8369a35239a1a759ff7ab", 36},
        {"cd2cfd49eb0b7ba9be1384284e6d9ee023a15106", 37},
        {"a0b21914a074e156c3754f065033dab5c4db69d4", 38},
        {"438cebc82cd9306432c3b7f8fe58436b35e60c86", 39},
        {"29e89081b77b2eb20dfe0da243f7731a57535f6e", 40},
        {"9b99acd0f0ec1c0fb74e01d4445b1dea5026013e", 41},
        {"28a16adb4ff7db65cbe0c4861ad5122256a14588", 42},
        {"4c8421a03003c3c186cd3e667f93c255ab633e11", 43},
        {"aef7c1dac573068d1070dfe4d981cd1d7794ce32", 44},
        {"eb3877133173b939c803eee87226bcb73918a9e8", 45},
        {"016079226b7227da621c0770ab777267e48603bc", 46},
        {"bf6dc83e52762be7251ea1632fface6652aa2bb1", 47},
        {"6ed84a79a6e47eb98db20a4f3df9c2a7724b6470", 48},
        {"cc39e6ec553cd6e9d1c5b00771ecfa0a112566dc", 49},
        {"707fa8d5324ad99220dcf146a5dd1ecdf5e0a792", 50},
        {"0ae0e63ee95cda213cd6d06a4b239de8df95b3e3", 51},
        {"f63be9bd99ba096e3078dc617ad18c07c3963acc", 52},
        {"d5080139faf531b135efe4163532f38a1919f207", 53},
        {"c1fdabc35694dab5d34657c4eb88be45e06052ee", 54},
        {"325b29c4f949c9eaad784183179a01e51966d0b0", 55},
        {"7b5506dd416967819b53aabefd3c5e69dc024434", 56},
        {"bdfaa3d68bffea602385a949813c3f73785c6d54", 57},
        {"e424f61d650ae28f2551aa139cdcd47faa096801", 58},
        {"38265b995576e61babd32b3af166edd4d80992fa", 59},
        {"ec976a86641b3a8a5daddb2c127a0a84ecb2f562", 60},
        {"793e57778ddd86596d4be320af969245b92c8f1d", 61},
        {"704ea8e057a81dcc9a967271653c7f7e03f59f13", 62},
        {"0f42d419264e21f5508f71dd83f61e47c3558967", 63},
        {"d57c404883ee98819cd70b3082ce57b6f39ee90f", 64},
        {"f69880f5ace61b59436b8249de8ea661b029c7dc", 65},
        {"38d647eca84ef67e94cad5ed511f42163b2abb21", 66},
        {"b66642a599bbde7c4d1cd51d42a3fba92c12f724", 67},
        {"44b1fff88cfa66bdd441c728abde930da66e7bd0", 68},
        {"37bfd0c8e380be75dc42b9122e1a835e184f5f62", 69},
        {"1e79be68c1749756da35a74cd9ea1b40b484b97e", 70},
        {"ef813bd044d68970791e7abdf88939aecaf4018f", 71},
        {"d4d037eb16e2b8e26b80f5c7219ff20061513cb2", 72},
        {"a1f00c7b96fb5e5c6fb4969400764d53749e6d66", 73},
        {"f978ee0ae5fc8ed9b63102d2c4b2eb238a11edeb", 74},
        {"24b987f496f573d38f9b040fa9e627f4205246e8", 75},
        {"eae4c319f0274afad09982607f770e991afbf668", 76},
        {"6590aac501abe4ad2eeaeea20701203c765ec7be", 77},
        {"87ce527f2efdcf7fd76a1aa3e4a2fb15a61d9130", 78},
        {"8041820ad10d3d92cd426a0205a8f72d1af72048", 79},
        {"114cb0abf7809de95b69863467d67cfaa3cb1e12", 80},
        {"89d8fe89eebf6f388ecf7bcf1622accf71966906", 81},
        {"3cfddcd4e04106d3410c51ab56715ea1da66af5b", 82},
        {"06e85b0f812d3eef37aff7fb617a9754c9111515", 83},
        {"a9fb4079c7fa971d53112f45c9f4c3afa2fa95ae", 84},
        {"ef66d95abb08b42e3928719bfc1492222f27aef4", 85},
        {"328c75cd01ee97f525960ac7214efb92907f3a4d", 86},
        {"e7d3d1a2c6d46a323dc871f58f4c54f945a7fbfe", 87},
        {"aa3bfdb4bf99744c89fe49aa5df9f867a39eaa9f", 88},
        {"8cd7499886ecccfaf5c074db40820b167a0f0630", 89},
        {"52143480e70088d94b89eefd2f0cca40fa42da3e", 90},
        {"54f207ab340ef1c3bc166170999fe417a0a9455f", 91},
        {"875edca21d3bc5a84676808455d04f660e2f5ea1", 92},
        {"8b4508ba32e436d46126ed527b8ff3be6c9a33ec", 93},
        {"676ba827d3998368b46f50d526c0acbc7cf7a64a", 94},
        {"1cddf8d81e070a981d9ff1763f03492eef35e73a", 95},
        {"869a9ed2cb9a83f3c3c507055b19a64ae2ad542f", 96},
        {"9474aee232d4ffd66098a8ddb4262b6a39e2bcc7", 97},
        {"7f30d5ffd8685e877ab1c8542efe81cba5f6c7e1", 98},
        {"d3147ab27ee5ba413a966f0f51af590e4f5df3d9", 99},
        {"b6f176e7b9306184d2b913f09fdfaf634f1e3acf", 100},
        {"793d7479d22e223eb87566ff0b54814c2cfcefd7", 101},
        {"d1d4c336da7e42db250fb88f6ec4a66d8d0350ab", 102},
        {"287ed23b3b5592a0701c5395f1ef88aa4609c6f0", 103},
        {"ac1a9f0aa545a3e14769eaeedcc197d035e00d67", 104},
        {"a6fda67864bea74d72d941a132c83dd35c4fe08e", 105},
        {"0538a1d135b976930eb93e8255b22bad8f3e5447", 106},
        {"ee502647ffa748f47ffb4172b885506992927019", 107},
        {"729d6b9cec57a21c8c1b286c955e7ae1813819f4", 108},
        {"4975c09ea142eaa99e259974891e00c7dfe19d98", 109},
        {"4c3580104b7e3bbad096eb3dbaaacc91b66472f0", 110},
        {"6d778183ca96990b6e0fe83524292c89f13dda8a", 111},
        {"0fb388b44dbcdc6576691cfd213f968c62b6adda", 112},
        {"03699b28ebc5bae507d917f4c0f3f733c67c2ecd", 113},
        {"de02ed3b0c6a173433ddebed4f9d2bb3c82f7d3d", 114},
        {"96c324f1c45c643d97bba0dc4e1e27fede6dbb1c", 115},
        {"19c73cc74a4a0ba387041e6a8bbcf8a622177bc3", 116},
        {"9db1d3ebb3423b25d47266aa7c41699b3c02775f", 117},
        {"e9ede26a6e83f9a2f938dbeda17d3367c03cb31d", 118},
        {"ca4eda6496019ad2fc51e9a407031a1092cdb752", 119},
    };
}
