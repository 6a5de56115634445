// Stand-in for the parts of nsoftware IPWorks EDI (not served by NuGet) that the AS2 classes call.
// Plain AS2 without S/MIME: certificates are kept, never applied; nothing is signed or encrypted.
// The MIC is base64 SHA-1 of the EDI content followed by ", sha1"; the MDN is plain text.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace nsoftware.IPWorksEDI
{
    public enum CertStoreTypes { cstPEMKeyBlob = 6 }
    public enum CompressionFormats { cfNone = 0, cfZLIB = 1 }

    public class IPWorksEDIException : Exception
    {
        public IPWorksEDIException(string message) : base(message) { }
    }

    public class Certificate
    {
        public CertStoreTypes StoreType { get; private set; }
        public byte[] Store { get; private set; }
        public string StorePassword { get; private set; }
        public string Subject { get; private set; }
        public string Encoded { get; private set; }

        public Certificate(CertStoreTypes storeType, byte[] store, string storePassword, string subject)
        {
            StoreType = storeType; Store = store; StorePassword = storePassword; Subject = subject;
        }

        public Certificate(string encoded) { Encoded = encoded; }
    }

    public class EDIData
    {
        public string EDIType { get; set; }
        public string FileName { get; set; }
    }

    public class Attachment
    {
        public string FileName { get; set; }
        public string ContentType { get; set; }
    }

    /// <summary>Attachments numbered from 0 to Count - 1.</summary>
    public class AttachmentList
    {
        private readonly List<Attachment> m_items = new List<Attachment>();
        public int Count { get { return m_items.Count; } }
        public Attachment this[int index] { get { return m_items[index]; } }
        internal void Add(Attachment item) { m_items.Add(item); }
    }

    public class Proxy
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }

    /// <summary>A receipt: human-readable text, a blank line, then the disposition fields.</summary>
    public class MDNReceipt
    {
        public string Headers { get; private set; }
        public byte[] ContentB { get; private set; }
        public string Content { get { return Encoding.UTF8.GetString(ContentB); } }
        public string Message { get; private set; }
        public string MICValue { get { return Field("Received-Content-MIC"); } }
        public string Disposition { get { return Field("Disposition"); } }

        private readonly Dictionary<string, string> m_fields;

        public MDNReceipt(string headers, byte[] content)
        {
            Headers = headers ?? "";
            ContentB = content ?? new byte[0];
            string text = Content.Replace("\r\n", "\n");
            int split = text.IndexOf("\n\n");
            Message = split < 0 ? text : text.Substring(0, split);
            m_fields = AS2Text.ParseFields(split < 0 ? "" : text.Substring(split + 2));
        }

        private string Field(string name)
        {
            string value;
            return m_fields.TryGetValue(name, out value) ? value : "";
        }
    }

    internal static class AS2Text
    {
        internal static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        internal static Dictionary<string, string> ParseFields(string text)
        {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            return fields;
        }

        internal static string ComputeMIC(byte[] content)
        {
            using (SHA1 sha1 = SHA1.Create())
                return Convert.ToBase64String(sha1.ComputeHash(content)) + ", sha1";
        }

        /// <summary>The value of a parameter such as boundary or filename in a header value.</summary>
        internal static string Parameter(string headerValue, string name)
        {
            foreach (string part in (headerValue ?? "").Split(';'))
            {
                string[] pair = part.Split(new[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                    return pair[1].Trim().Trim('"');
            }
            return "";
        }
    }

    /// <summary>Configuration settings as "name=value" (sets) or "name" (reads).</summary>
    public abstract class AS2Component
    {
        private readonly Dictionary<string, string> m_config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// In this stub, RuntimeLicense and LogDirectory are only stored: no license is checked and
        /// no log files are written, unlike the library, which uses both.
        /// </summary>
        public string RuntimeLicense { get; set; }
        public string LogDirectory { get; set; }
        public CompressionFormats CompressionFormat { get; set; }
        public EDIData EDIData { get; } = new EDIData();
        public MDNReceipt MDNReceipt { get; set; }
        public string MessageId { get; protected set; }
        public string AS2From { get; set; }
        public string AS2To { get; set; }
        public string MDNTo { get; set; }

        public string Config(string configurationString)
        {
            string[] pair = (configurationString ?? "").Split(new[] { '=' }, 2);
            string value;
            if (pair.Length == 2) m_config[pair[0].Trim()] = pair[1];
            return m_config.TryGetValue(pair[0].Trim(), out value) ? value : "";
        }
    }
}
