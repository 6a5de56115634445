/*
 * Static helpers shared across the ad hoc transfer service: doubling quotes for SQL literals,
 * reading files, writing a daily log file gated by configuration, checking URL and e-mail
 * patterns, clearing temp folders, generating random passwords, UTF-8 Base64 encoding, and
 * handling placeholders in strings. The class holds no state of its own. Log reads the Adhoc
 * configuration on every call. The newer rndPasswd draws from a cryptographic generator through
 * NextSecureDouble. ExtractValueFromFullName and InsertValueToFullName read and rewrite one
 * "key(value)" segment of a composite name, while FillData does the regex-based placeholder
 * substitution used to build mail bodies.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Runtime.CompilerServices;
using System.DirectoryServices;
using System.Security.Cryptography;

namespace CaldaVel.EFTAdhoc.Common
{
    public class GlobalFunction
    {
        /// <summary>
        /// Doubles every single quote so the text can sit inside a single-quoted SQL literal, e.g.
        /// O'Neil becomes O''Neil; a null input throws NullReferenceException.
        /// </summary>
        public static string escapeDatabaseString(string strInput)
        {
            return strInput.Replace("\'", "\'\'");
        }

        /// <summary>
        /// On success it sets strContents to the whole file and returns true. On any exception it
        /// leaves strContents unchanged, puts the exception message in ErrInfo and returns false,
        /// so callers tell failure from an empty file by the return value.
        /// </summary>
        public static bool TryReadFileContents(string FullPath, ref string strContents, ref string ErrInfo)
        {
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(FullPath);
                strContents = sr.ReadToEnd();
                sr.Close();
                return true;
            }
            catch (Exception ex)
            {
                ErrInfo = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Synchronized on the type, so concurrent callers, such as delayed thread-pool sends,
        /// append their lines one at a time instead of colliding on the same file.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void Log(string strVal, LogLevelTypes iLevel)
        {
            // Drops every message when log files are turned off, and drops any message whose level
            // is greater than the configured LogLevel.
            if (!Configuration.Adhoc.UseLogFiles || Configuration.Adhoc.LogLevel < iLevel)
                return;

            string logmsg = null;

            if (!Directory.Exists(Configuration.Adhoc.LogPath))
            {
                Directory.CreateDirectory(Configuration.Adhoc.LogPath);
            }
            string logfile = Configuration.Adhoc.LogPath;

            // The name carries the current day, month and year without zero padding, giving one
            // file per day. The prefix is sat_ on this branch and SAT_ on the Path.Combine branch,
            // which name different files on a case-sensitive file system.
            if (logfile.EndsWith("\\"))
            {
                logfile = logfile + "sat_" + DateTime.Now.Day + "_" + DateTime.Now.Month + "_" + DateTime.Now.Year + ".log";
            }
            else
            {
                logfile = Path.Combine(logfile, "SAT_" + DateTime.Now.Day + "_" + DateTime.Now.Month + "_" + DateTime.Now.Year + ".log");
            }

            if (!File.Exists(logfile))
            {
                File.Create(logfile).Close();
            }

            // The writer is flushed and closed after its single line, so each call opens and
            // releases the file on its own.
            StreamWriter sw = File.AppendText(logfile);

            logmsg = "[" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + "] ";
            // A level outside the five listed cases gets no tag after the timestamp.
            switch (iLevel)
            { 
                case LogLevelTypes.Error:
                    logmsg += "ERROR: ";
                    break;
                case LogLevelTypes.Events:
                    logmsg += "EVENT: ";
                    break;
                case LogLevelTypes.Info:
                    logmsg += "INFO: ";
                    break;
                case LogLevelTypes.Verbose:
                    logmsg += "VERBOSE: ";
                    break;
                case LogLevelTypes.Internal:
                    logmsg += "INTERNAL: ";
                    break;
            }
            logmsg += strVal;

            sw.WriteLine(logmsg);

            sw.Flush();
            sw.Close();
        }

        /// <summary>
        /// Accepts an optional http or https scheme, optional user info, then either a dotted
        /// four-number address or a host ending in a two-to-six-letter top-level domain, an
        /// optional port of one to four digits and an optional path. The pattern has no IgnoreCase
        /// option and lists no upper-case letters, so a URL containing capitals does not match.
        /// </summary>
        public static bool IsURL(string url)
        {
            string strRegex = null;

            // regular expression pattern for valid URLs               
            strRegex = @"^(https?://)"
            + @"?(([0-9a-z_!~*'().&=+$%-]+: )?[0-9a-z_!~*'().&=+$%-]+@)?"  //user@           
            + @"(([0-9]{1,3}\.){3}[0-9]{1,3}" // IP address                 
            + "|"                                // allows either IP or domain                 
            + @"([0-9a-z_!~*'()-]+\.)*"      // tertiary domain(s)- Ex - www.                 
            + @"([0-9a-z][0-9a-z-]{0,61})?[0-9a-z]\."     // second level domain             
            + @"[a-z]{2,6})"  // first level domain- Ex - .com or .museum                 
            + @"(:[0-9]{1,4})?"              // port number- Ex -:80                
            + @"((/?)|"                     // a slash isn't required if there is no file name             
            + @"(/[0-9a-z_!~*'().;?:@&=+$,%#-]+)+/?)$";
            Regex r = new Regex(strRegex);

            if (r.IsMatch(url))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Trims the input before matching, so surrounding spaces are accepted; a null argument
        /// throws. The final label must be two to four letters or one to three digits, so a name
        /// under a five-letter top-level domain is rejected.
        /// </summary>
        public static bool IsEmail(string email)
        {
            string strRegex = null;


            // regular expression pattern for valid e-mail addresses               
            email = email.Trim();
            strRegex = @"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}" +
                    @"\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\" +
                    @".)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$";
            Regex r = new Regex(strRegex);

            if (r.IsMatch(email))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Deletes each subdirectory of TempFolder recursively but leaves the folder itself and any
        /// files directly inside it. A missing folder does nothing, and a directory that cannot be
        /// removed is traced and skipped so the rest are still tried.
        /// </summary>
        public static void DeleteTempFolders(string TempFolder)
        {
            if (Directory.Exists(TempFolder))
            {
                foreach (string directory in Directory.GetDirectories(TempFolder))
                {
                    try
                    {
                        Directory.Delete(directory, true);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceInformation(string.Format("Could not remove temporary directory {0}, Error:{1}", directory, ex.Message), LogLevelTypes.Error);
                    }
                }
            }
        }

        /// <summary>
        /// The first character is always an upper-case letter. Each later one comes from the digit
        /// pool (digits, plus -_!&amp;* when bPassword is set) when Floor(NextDouble()*10) is 9,
        /// about one draw in ten, and from the letters otherwise. Any exception is swallowed and
        /// null is returned.
        /// </summary>
        [Obsolete]
        public static string rndPasswd(int intPassLength, bool bPassword)
        {
            string rndstr = null;
            string allowedLTRs = null;
            string allowedNums = null;
            int intLMT = 0;
            int intNMT = 0;
            char chrX;
            string strP = null;

            try
            {
                allowedLTRs = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
                allowedNums = "0123456789";
                if (bPassword == true)
                {
                    allowedNums = allowedNums + "-_!&*";
                }

                intLMT = allowedLTRs.Length;
                intNMT = allowedNums.Length;

                Random n = new Random(Environment.TickCount);
                strP = Convert.ToString(allowedLTRs[Convert.ToInt32((Math.Floor(n.NextDouble() * intLMT)))]);

                // The loop ends only when the length equals intPassLength exactly, so the length
                // must be at least 1.
                while (strP.Length != intPassLength)
                {
                    if (Math.Floor(n.NextDouble() * 10d) > 8)
                    {
                        chrX = allowedNums[Convert.ToInt32((Math.Floor(n.NextDouble() * intNMT)))];
                    }
                    else
                    {
                        chrX = allowedLTRs[Convert.ToInt32((Math.Floor(n.NextDouble() * intLMT)))];
                    }
                    strP = strP + chrX;
                }
                rndstr = strP;
            }
            catch
            {}

            return rndstr;
        }

        /// <summary>
        /// The pool holds only the classes whose minimum is above zero, in the order upper, lower,
        /// digits, special. nUpperCount, nLowerEnd and nNumberEnd mark the class boundaries, so a
        /// drawn index maps back to its class. For example, minimums 1, 0, 2, 0 give 26 letters
        /// followed by 10 digits, with nLowerEnd 26 and nNumberEnd 36, so index 30 is a digit.
        /// </summary>
        public static string rndPasswd(int intPassLength, int nMinUpper, int nMinLower, int nMinNumber, int nMinSpecial, bool bIsPassword)
        {
            string allowedLTRs = null, allowedLwr = null, allowedNums = null, allowedSpl = null, allow_chars = null, rndstr = "";
            int nAllowedCount = 0, nLowerEnd = 0, nNumberEnd = 0, nUpperCount = 0, nLowerCount = 0, nNumberCount = 0;
            int nRestrictCount = 0, nLastIndex = 0;

            allowedLTRs = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            allowedLwr = "abcdefghijklmnopqrstuvwxyz";
            allowedNums = "0123456789";
            allowedSpl = "@#$%^()+=";

            if (bIsPassword == true)
            {
                allowedSpl = allowedSpl + "-_!&*";
            }

            allow_chars = "";
            if (nMinUpper > 0)
            {
                allow_chars = allow_chars + allowedLTRs;
                nUpperCount = allowedLTRs.Length;
            }
            else
                nUpperCount = 0; //Reset

            if (nMinLower > 0)
            {
                allow_chars = allow_chars + allowedLwr;
                nLowerCount = allowedLwr.Length;
            }
            else
                nLowerCount = 0; //Reset

            if (nMinNumber > 0)
            {
                allow_chars = allow_chars + allowedNums;
                nNumberCount = allowedNums.Length;
            }
            else
                nNumberCount = 0; //Reset

            if (nMinSpecial > 0)
            {
                allow_chars = allow_chars + allowedSpl;
            }

            nAllowedCount = allow_chars.Length;
            nLowerEnd = nUpperCount + nLowerCount;
            nNumberEnd = nLowerEnd + nNumberCount;

            RandomNumberGenerator n = RandomNumberGenerator.Create();
            nLastIndex = -1;
            int nIndex = -1;

            // With every minimum at zero or below the pool is empty and no index could be drawn,
            // so this throws before the loop starts.
            if (nAllowedCount == 0)
            {
                throw new ArgumentException("At least one character class needs a minimum count above 0.");
            }

            // Each pass draws an index that differs from the last accepted one, so the same
            // character never appears twice in a row. A character is kept while it fills an
            // outstanding minimum for its class, and that minimum is then decremented. Once every
            // minimum reaches zero, any draw is kept. If the minimums add up to more than
            // intPassLength, the loop stops at the length with some minimums unmet. A length of
            // zero or less returns an empty string.
            while (rndstr.Length < intPassLength)
            {
                nIndex = nLastIndex;

                while (nIndex == nLastIndex)
                {
                    nIndex = (int)(NextSecureDouble(n) * nAllowedCount);
                }

                nRestrictCount = 0;

                //Upper
                if ((nMinUpper > 0) && (nIndex < nUpperCount))
                {
                    nRestrictCount = 1;
                    nMinUpper --;
                    } //Lower
                else if ((nMinLower > 0) && (nIndex >= nUpperCount && nIndex < nLowerEnd))
                {
                    nRestrictCount = 1;
                    nMinLower --;
                    } //Number
                else if ((nMinNumber > 0) && (nIndex >= nLowerEnd && nIndex < nNumberEnd))
                {
                    nRestrictCount = 1;
                    nMinNumber --;
                    } //Special
                else if ((nMinSpecial > 0) && (nIndex >= nNumberEnd))
                {
                    nRestrictCount = 1;
                    nMinSpecial --;
                    } //Add any missing number
                else if (nMinUpper == 0 && nMinLower == 0 && nMinNumber == 0 && nMinSpecial == 0)
                {
                    nRestrictCount = 1;
                }

                //Add the character to the random string
                if (nRestrictCount == 1)
                {
                    char vchar = allow_chars[nIndex];
                    rndstr = rndstr + vchar;
                    nLastIndex = nIndex;
                }
            }

            return rndstr;
        }

        /// <summary>
        /// Keeps the top 53 bits of eight random bytes and divides them by 2^53. This gives a
        /// double in [0, 1) with full double precision, which the caller scales by the pool size
        /// and truncates to an index.
        /// </summary>
        private static double NextSecureDouble(RandomNumberGenerator rng)
        {
            byte[] bytes = new byte[8];
            rng.GetBytes(bytes);
            ulong value = BitConverter.ToUInt64(bytes, 0) >> 11;
            return value / (double)(1UL << 53);
        }

        /// <summary>
        /// Base64 encode string s
        /// </summary>
        public static string Encode64(string s)
        {
            byte [] b = System.Text.Encoding.UTF8.GetBytes(s);
            return Convert.ToBase64String(b);
        }
 
        /// <summary>
        /// Base64 decode string s
        /// </summary>
        public static string Decode64(string s)
        {
            // Throws FormatException on input that is not valid Base64. SendMessage relies on this
            // method to recover the configured SMTP password.
            byte [] b = Convert.FromBase64String(s);
            return System.Text.Encoding.UTF8.GetString(b);
        }

        public static bool TryDecode64(string s, out string result)
        {
            // Input whose length is not a multiple of four is rejected without attempting a
            // decode. An empty string passes and decodes to an empty result with true. Only
            // FormatException is caught.
            if (s.Length % 4 == 0)
            {
                try
                {
                    byte[] b = Convert.FromBase64String(s);
                    result = System.Text.Encoding.UTF8.GetString(b);
                    return true;
                }
                catch (FormatException)
                {
                    result = "";
                    return false;
                }
            }
            else
            {
                result = "";
                return false;
            }
        }
        /// <summary>
        /// OrgUnits:(Subscriber18)(Subscriber23),FolderName:(Public folder),ContentExpires:(60), Encoded with Base64
        /// </summary>
        public static string ExtractValueFromFullName(string FName, string sParam)
        {
            // Returns the text between the first occurrence of sParam and the next ")". For FName
            // "A:(x),B:(yy)" and sParam "B:(", the match is at 6 and the value starts at 9, ending
            // before the ")" two characters later, which gives "yy". An absent key returns an
            // empty string. A key with no closing parenthesis after it makes Substring throw
            // ArgumentOutOfRangeException.
            int nPos = FName.IndexOf(sParam);
            int n;
            string sValue;

            if (nPos > -1)
            {
                nPos = nPos + sParam.Length;
                n = FName.Substring(nPos).IndexOf(")");
                sValue = FName.Substring(nPos).Substring(0, n);
            }
            else
                sValue = "";
            
           return sValue;
        }

        public static string InsertValueToFullName(string FName, string sParam, string NewValue)
        {
            int nPos = FName.IndexOf(sParam);
            int nPosEnd;
            string sReplace;

            if (nPos > -1)
            {
                nPos = nPos + sParam.Length;
                nPosEnd = FName.Substring(nPos).IndexOf(")");

                // Keeps everything up to the end of sParam, appends NewValue, then resumes at the
                // closing parenthesis. This works because sReplace.Length equals nPos here, and
                // nPos plus nPosEnd is the index of ")". With "A:(x),B:(yy)", key "B:(" and value
                // "z", the result is "A:(x),B:(z)". An absent key returns FName unchanged.
                sReplace = FName.Substring(0, nPos);
                sReplace = sReplace + NewValue + FName.Substring(nPosEnd + sReplace.Length);
            }
            else
            {
                sReplace = FName;
            }
            return sReplace;
        }

        /// <summary>
        /// Each key is used as a case-insensitive regular expression over the whole text, so a key
        /// containing regex metacharacters matches as a pattern. Every $ in a value is doubled so
        /// that Regex.Replace inserts it literally, not as a group reference. Hashtable order is
        /// unspecified, so if one value contains another key, the outcome depends on enumeration
        /// order.
        /// </summary>
        public static string FillData(string Template, System.Collections.Hashtable KeyTable)
        {
            string sReplace = Template;
            RegexOptions options = RegexOptions.IgnoreCase;
            System.Collections.IDictionaryEnumerator KeyTableEnumerator = KeyTable.GetEnumerator();
            while (KeyTableEnumerator.MoveNext())
            {
                string KeyString = KeyTableEnumerator.Key.ToString();
                Regex myRegex = new Regex(KeyString, options);
                sReplace = myRegex.Replace(sReplace, KeyTableEnumerator.Value.ToString().Replace("$", "$$"));
            }
            return sReplace;
        }
    }
}
