namespace CaldaVel.EFTAdhoc.Services
{
    using System;

    /// <summary>
    /// Encapsulate File detail and it's last modified information
    /// </summary>
    public class EFTFileInfo
    {
        /// <summary>
        /// File name
        /// </summary>
        public string Filename;

        /// <summary>
        /// File Size
        /// </summary>
        public long Size;

        /// <summary>
        /// Last modify date of the file
        /// </summary>
        public DateTime LastModify;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="filename">File name</param>
        /// <param name="size">File Size</param>
        /// <param name="lastmodify">Last modify date of the file</param>
        public EFTFileInfo(string filename, long size, DateTime lastmodify)
        {
            this.Filename = filename;
            this.Size = size;
            this.LastModify = lastmodify;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="inputString">File detail in the form [FILENAME]?[SIZE]?[LASTMODIFIED]</param>
        public EFTFileInfo(string inputString)
        {
            // Format of inputString
            // [FILENAME]?[SIZE]?[LASTMODIFIED]
            // e.g. sample.txt?251001?1353105518547

            // Convert to Local Time
            long fileSize = 0;
            DateTime returndate  = new DateTime();

            // Without a '?' the whole string becomes the file name, with size 0 and the current
            // local time as the modify date.
            if (inputString.Contains("?"))
            {
                // Size
                if (!long.TryParse(inputString.Split('?')[1], out fileSize))
                {
                    // -1 marks a size field that is not a number, which keeps it apart from a real
                    // zero-byte file.
                    fileSize = -1;
                }

                // Generate lastModifiedTime
                long UTCtime;
                // Once a '?' is present, three fields are expected: with only two, index [2]
                // throws IndexOutOfRangeException. An unparsable time field leaves the default
                // DateTime.
                if (long.TryParse(inputString.Split('?')[2], out UTCtime))
                {
                    // The time field counts milliseconds since 1970-01-01. Kind stays Unspecified,
                    // which ToLocalTime treats as UTC.
                    returndate = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                    returndate = returndate.AddMilliseconds(UTCtime);
                }

                this.Filename = inputString.Split('?')[0];
                this.Size = fileSize;
                this.LastModify = returndate.ToLocalTime();

            }
            else
            {
                this.Filename = inputString;
                this.Size = 0;
                this.LastModify = DateTime.Now;
            }
        } 
    }
}
