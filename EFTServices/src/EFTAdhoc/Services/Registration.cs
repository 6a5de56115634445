/*
 * Tracks how many ad hoc transactions a trial installation has used, against a fixed allowance of
 * MAXTRANS. The registration type is read fresh from a registry value under the .DEFAULT user hive
 * on every access, and it yields only REG_FULL or REG_TRIAL. The used count lives in the shared
 * static CurrentTransactions. Initiate loads it from DataFile and SaveState writes it back, both
 * through GlobalFunction.Encode64/Decode64. DataFile must be set before either runs, and Initiate
 * must run before the count reflects the file, since the field otherwise starts at zero.
 */
using System;
using System.Text;
using Microsoft.Win32;
using CaldaVel.EFTAdhoc.Common;
using System.IO;

namespace CaldaVel.EFTAdhoc.Services
{
    /// <summary>
    /// Helper class that manages adHoc registration.
    /// </summary>
    public static class Registration
    {
        #region Enums

        public enum RegType
        {
            REG_TRIAL = 1,
            REG_EXPIRED = 2,
            REG_FULL= 3,
            Enterprise_GOA = 4
        }
        #endregion


        /// <summary>
        /// Transactions consumed so far, shared process-wide. In this class only Initiate and
        /// DecreaseTotalTransaction change it, though it is public.
        /// </summary>
        public static int CurrentTransactions = 0;

        /// <summary>
        /// Full path of the count file. Initiate and SaveState both create its directory if it is
        /// missing.
        /// </summary>
        public static string DataFile;
        
        #region PUBLIC
        public const int MAXTRANS = 10;

        /// <summary>
        /// Example: with 7 transactions used, 10 - 7 = 3 remain. The value can go negative, because
        /// nothing in DecreaseTotalTransaction caps the count at MAXTRANS.
        /// </summary>
        public static int RemainingTransactions
        {
            get { return MAXTRANS - CurrentTransactions; }
        }


        /// <summary>
        /// A trial expires once RemainingTransactions reaches zero or below, for example after 10
        /// of 10 are used. REG_FULL and Enterprise_GOA fall to the last branch and are never
        /// expired here.
        /// </summary>
        public static bool IsVersionExpired()
        {
            if (RegistrationType == RegType.REG_TRIAL)
            {
                if (RemainingTransactions > 0)
                {
                    return false;
                }

                return true;
            }
            else if (RegistrationType == RegType.REG_EXPIRED)
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        public static RegType RegistrationType
        {
            get
            {
                try
                {
                    RegistryKey openSubKey = Registry.Users.OpenSubKey(@".DEFAULT\Software\CALDAVEL\GSATM");
                    if (openSubKey != null)
                    {
                        // Convert.ToInt32 turns a missing value (null) into 0, so only a stored 1
                        // means full registration. A non-numeric value throws and is rewrapped
                        // below.
                        if (Convert.ToInt32(openSubKey.GetValue("REGISTERED")) == 1)
                        {
                            openSubKey.Close();
                            return RegType.REG_FULL;
                        }
                        openSubKey.Close();
                    }

                    // Reached for a missing key or any value other than 1.
                    return RegType.REG_TRIAL;
                }
                catch (Exception ex)
                {
                    // Every registry or conversion failure surfaces as this generic exception,
                    // with the original kept as InnerException.
                    throw new Exception("Installation broken.  Please reinstall or contact support....", ex);
                }
            }
        }


        /// <summary>
        /// Despite the name, this raises the used count by one, which lowers RemainingTransactions.
        /// Full registrations are not counted at all. SaveState swallows its own file errors, so
        /// this catch mainly sees failures from reading RegistrationType.
        /// </summary>
        public static void DecreaseTotalTransaction(bool persist)
        {
            try
            {
                if (RegistrationType != RegType.REG_FULL)
                {
                    CurrentTransactions = CurrentTransactions + 1;

                    if (persist)
                        SaveState();
                }
            }
            catch (Exception ex)
            {
                GlobalFunction.Log(string.Format("Error: {0} \n\n\n StackTrace: {1}", ex.Message, ex.StackTrace), LogLevelTypes.Error);
                throw new ApplicationException("An Internal error has occurred. Error Code 10009", ex);
            }
        }


        public static void Initiate()
        {
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(DataFile)))
                    Directory.CreateDirectory(Path.GetDirectoryName(DataFile));

                // On first run the file is seeded with the encoded value "0", so the read below
                // always finds content.
                if (!File.Exists(DataFile))
                {
                    FileStream fs = new FileStream(DataFile, FileMode.Create, FileAccess.Write, FileShare.None);
                    string val = GlobalFunction.Encode64("0");
                    byte[] buff = System.Text.Encoding.ASCII.GetBytes(val);
                    fs.Write(buff, 0, buff.Length);
                    fs.Flush();
                    fs.Close();
                }

                // Reads at most 64 bytes. A shorter file leaves the rest of the zero-filled buffer
                // as NUL characters, which TrimEnd strips before decoding.
                int numOfbytes = 64;
                byte[] buffer = new byte[numOfbytes];
                FileStream stream = new FileStream(DataFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                stream.Read(buffer, 0, numOfbytes);
                stream.Close();

                string txt = System.Text.Encoding.ASCII.GetString(buffer);
                char[] trim = { '\0' };
                string data = txt.TrimEnd(trim);
                int transactions;
                // Out-of-range or unreadable contents are clamped rather than rejected: "15"
                // becomes 10, "-3" becomes 0, and text that does not parse becomes 0.
                if (int.TryParse(GlobalFunction.Decode64(data), out transactions))
                {
                    if (transactions < 0)
                        transactions = 0;

                    if (transactions > MAXTRANS)
                        transactions = MAXTRANS;
                }
                else
                    transactions = 0;

                CurrentTransactions = transactions;

            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, leaving CurrentTransactions at its previous
                // value.
                GlobalFunction.Log(string.Format("Could not persist application transaction count to file:\n{0}\n{1}\n",
                    ex.ToString(),
                    ex.StackTrace
                    ),
                    LogLevelTypes.Error
                    );
            }
        }


        public static void SaveState()
        {
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(DataFile)))
                    Directory.CreateDirectory(Path.GetDirectoryName(DataFile));

                // FileMode.Create truncates an existing file, so the file holds only the latest
                // count.
                FileStream fs = new FileStream(DataFile, FileMode.Create, FileAccess.Write, FileShare.None);
                string val = GlobalFunction.Encode64(CurrentTransactions.ToString());
                byte[] buff = System.Text.Encoding.ASCII.GetBytes(val);
                fs.Write(buff, 0, buff.Length);
                fs.Flush();
                fs.Close();
            }
            catch (Exception ex)
            {
                GlobalFunction.Log(string.Format("Could not persist application transaction count to file:\n{0}\n{1}\n",
                    ex.ToString(),
                    ex.StackTrace
                    ),
                    LogLevelTypes.Error
                    );
            }
        }
        #endregion
    }
}
