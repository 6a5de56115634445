// Stand-in for nsoftware IPWorks EDI's As2sender (not served by NuGet), with the members the AS2 classes call.
// Plain AS2 without S/MIME: certificates and proxy are kept, never applied, and nothing is posted.
// VerifyReceipt checks the receipt's disposition and its MIC against the EDI file's own.
using System;
using System.IO;
using System.Net;

namespace nsoftware.IPWorksEDI
{
    public class As2sender : AS2Component
    {
        public string URL { get; set; }
        public string Subject { get; set; }
        public string EncryptingAlgorithm { get; set; }
        public string MDNDeliveryOption { get; set; }
        public string MDNOptions { get; set; }
        public Certificate SigningCert { get; set; }
        public Certificate RecipientCert { get; set; }
        public Proxy Proxy { get; } = new Proxy();
        public string LocalHost { get { return Dns.GetHostName(); } }

        public As2sender()
        {
            MessageId = "<" + Guid.NewGuid().ToString("N") + "@" + LocalHost + ">";
        }

        public string OriginalContentMIC
        {
            get { return string.IsNullOrEmpty(EDIData.FileName) ? "" : AS2Text.ComputeMIC(File.ReadAllBytes(EDIData.FileName)); }
        }

        public void VerifyReceipt()
        {
            if (MDNReceipt == null) throw new IPWorksEDIException("No MDN receipt to verify.");
            string disposition = MDNReceipt.Disposition;
            if (!disposition.Trim().EndsWith("; processed", StringComparison.OrdinalIgnoreCase))
                throw new IPWorksEDIException("The receipt's disposition is not processed: " + disposition);
            if (MDNReceipt.MICValue != OriginalContentMIC)
                throw new IPWorksEDIException("The receipt's MIC " + MDNReceipt.MICValue + " differs from " + OriginalContentMIC);
        }
    }
}
