// Stand-in for nsoftware IPWorks EDI's As2receiver (not served by NuGet), with the members the AS2 classes call.
// Plain AS2 without S/MIME: certificates are kept, never applied. Headers come from the request; the EDI
// content and any further multipart parts are written to IncomingDir under the file name the message gives,
// else its Message-ID. A zlib compressed-data body is inflated and read as the MIME entity it holds (its own
// header lines, a blank line, the content), so the EDI type, file name and parts come from that entity.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;

namespace nsoftware.IPWorksEDI
{
    public class As2receiver : AS2Component
    {
        private Dictionary<string, string> m_headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private byte[] m_request = new byte[0];
        private byte[] m_ediContent;

        public Certificate Certificate { get; set; }
        public Certificate SignerCert { get; set; }
        public string RequestHeadersString { get; set; }
        public string Request { set { m_request = AS2Text.Latin1.GetBytes(value ?? ""); } }
        public byte[] RequestB { set { m_request = value ?? new byte[0]; } }
        public string IncomingDir { get; set; }
        public string ReceiptDeliveryOption { get; private set; }
        public AttachmentList Attachments { get; private set; } = new AttachmentList();
        public int ScanResult { get; private set; }

        public void ParseRequest()
        {
            m_headers = AS2Text.ParseFields(RequestHeadersString ?? "");
            AS2From = Header("AS2-From");
            AS2To = Header("AS2-To");
            MessageId = Header("Message-ID");
            MDNTo = Header("Disposition-Notification-To");
            ReceiptDeliveryOption = Header("Receipt-Delivery-Option");
            if (AS2From == "" || AS2To == "" || MessageId == "")
                throw new IPWorksEDIException("The request has no AS2-From, AS2-To or Message-ID header.");
        }

        public void ProcessRequest()
        {
            if (string.IsNullOrEmpty(MessageId)) ParseRequest();
            if (string.IsNullOrEmpty(IncomingDir)) throw new IPWorksEDIException("IncomingDir is not set.");
            string contentType = Header("Content-Type");
            var entity = new KeyValuePair<Dictionary<string, string>, byte[]>(m_headers, m_request);
            CompressionFormat = CompressionFormats.cfNone;
            if (contentType.IndexOf("compressed-data", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                CompressionFormat = CompressionFormats.cfZLIB;
                // This stub reads the body as a bare zlib stream and skips its two-byte header,
                // whereas AS2 compressed-data wraps the zlib stream in a CMS structure, which the
                // library parses; a body in that wrapped form will not inflate here.
                using (var inflated = new MemoryStream())
                using (var deflate = new DeflateStream(new MemoryStream(m_request, 2, m_request.Length - 2), CompressionMode.Decompress))
                {
                    deflate.CopyTo(inflated);
                    entity = Entity(AS2Text.Latin1.GetString(inflated.ToArray()));
                }
                if (!entity.Key.TryGetValue("Content-Type", out contentType)) contentType = "";
            }

            var parts = new List<KeyValuePair<Dictionary<string, string>, byte[]>>();
            string boundary = AS2Text.Parameter(contentType, "boundary");
            if (contentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) && boundary != "")
            {
                string[] pieces = AS2Text.Latin1.GetString(entity.Value).Split(new[] { "--" + boundary }, StringSplitOptions.None);
                for (int i = 1; i < pieces.Length && !pieces[i].StartsWith("--"); i++)
                {
                    string piece = pieces[i].StartsWith("\r\n") ? pieces[i].Substring(2) : pieces[i];
                    if (piece.EndsWith("\r\n")) piece = piece.Substring(0, piece.Length - 2);
                    parts.Add(Entity(piece));
                }
            }
            else
            {
                parts.Add(entity);
            }
            if (parts.Count == 0) throw new IPWorksEDIException("The request holds no EDI data.");

            Attachments = new AttachmentList();
            for (int i = 0; i < parts.Count; i++)
            {
                string type, disposition;
                parts[i].Key.TryGetValue("Content-Type", out type);
                parts[i].Key.TryGetValue("Content-Disposition", out disposition);
                string name = AS2Text.Parameter(disposition, "filename");
                if (name == "") name = MessageId.Trim('<', '>') + (i == 0 ? "" : "." + i);
                foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
                string path = Path.Combine(IncomingDir, name);
                Directory.CreateDirectory(IncomingDir);
                File.WriteAllBytes(path, parts[i].Value);
                if (i == 0)
                {
                    m_ediContent = parts[i].Value;
                    EDIData.EDIType = (type ?? "").Split(';')[0].Trim();
                    EDIData.FileName = path;
                }
                else
                {
                    Attachments.Add(new Attachment { FileName = path, ContentType = (type ?? "").Split(';')[0].Trim() });
                }
            }
            // ScanResult is always 0 in this stub, with no signature or decryption checks behind
            // it, whereas the library reports on the checks it runs against the request.
            ScanResult = 0;
        }

        public void CreateMDNReceipt(string headers, string message, string text)
        {
            if (m_ediContent == null) throw new IPWorksEDIException("No processed request to acknowledge.");
            string fields =
                "Reporting-UA: " + Dns.GetHostName() + "\r\n" +
                "Original-Recipient: rfc822; " + AS2To + "\r\n" +
                "Final-Recipient: rfc822; " + AS2To + "\r\n" +
                "Original-Message-ID: " + MessageId + "\r\n" +
                "Disposition: automatic-action/MDN-sent-automatically; processed\r\n" +
                "Received-Content-MIC: " + AS2Text.ComputeMIC(m_ediContent) + "\r\n";
            string mdnHeaders =
                "AS2-From: " + AS2To + "\r\n" +
                "AS2-To: " + AS2From + "\r\n" +
                "Message-ID: <" + Guid.NewGuid().ToString("N") + "@" + Dns.GetHostName() + ">\r\n" +
                "Content-Type: message/disposition-notification\r\n" + (headers ?? "");
            MDNReceipt = new MDNReceipt(mdnHeaders, Encoding.UTF8.GetBytes((text ?? "") + "\r\n\r\n" + fields));
        }

        /// <summary>A MIME entity's header fields and content: header lines, a blank line, then the content.</summary>
        private static KeyValuePair<Dictionary<string, string>, byte[]> Entity(string text)
        {
            int split = text.IndexOf("\r\n\r\n");
            return new KeyValuePair<Dictionary<string, string>, byte[]>(
                AS2Text.ParseFields(split < 0 ? "" : text.Substring(0, split)),
                AS2Text.Latin1.GetBytes(split < 0 ? text : text.Substring(split + 4)));
        }

        private string Header(string name)
        {
            string value;
            return m_headers.TryGetValue(name, out value) ? value : "";
        }
    }
}
