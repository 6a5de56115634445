/*
 * Tests drive an AS2Receiver through a parsed incoming request, and an AS2Sender through a receipt
 * built from that request. Receive sets the headers, body, certificates and a per-instance
 * temporary folder, then calls ParseRequest and ProcessRequest in that order before any result is
 * read. SenderOf gives the sender the receiver's stored EDI file and its MDN headers together with
 * a chosen receipt content, so a test can alter the receipt text between the two sides. The last
 * test holds LibraryLocker.Instance to show that constructing an AS2Cleaner waits on that lock.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

public class AS2Tests
{
    private const string Edi = "ISA*00*          *00*          *ZZ*PARTNERA*ZZ*EFTSERVER*261210*1200*U*00401*1*0*P*>~";
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test writes its files into its own
    /// folder under the temporary path.
    /// </summary>
    private readonly string m_incoming = Path.Combine(Path.GetTempPath(), "as2-" + Guid.NewGuid().ToString("N"));

    private static string Headers(string contentType)
    {
        return "AS2-From: partnerA\r\nAS2-To: eftserver\r\nMessage-ID: <m1@partnerA>\r\n" +
               "Disposition-Notification-To: mdn@partnerA\r\nReceipt-Delivery-Option: http://partnerA/mdn\r\n" +
               "Content-Type: " + contentType + "\r\n";
    }

    private AS2Receiver Receive(string contentType, byte[] body)
    {
        var receiver = new AS2Receiver();
        receiver.SetCertificate(new byte[] { 1 }, "secret");
        receiver.SignerCert = "partner certificate";
        receiver.RequestHeaders = Headers(contentType);
        receiver.RequestB = body;
        receiver.IncomingDir = m_incoming;
        receiver.ParseRequest();
        receiver.ProcessRequest();
        return receiver;
    }

    /// <summary>
    /// The receipt content is passed apart from the headers so that tests can feed in an altered
    /// copy; it is turned into UTF-8 bytes, the encoding the receiver's MDNReceiptContentB is
    /// expected to use.
    /// </summary>
    private static AS2Sender SenderOf(AS2Receiver receiver, string mdnContent)
    {
        var sender = new AS2Sender();
        sender.EDIFile = receiver.EDIFile;
        sender.SetMDNReceipt(receiver.MDNReceiptHeaders, Encoding.UTF8.GetBytes(mdnContent));
        return sender;
    }

    [Fact]
    public void ReceiverStoresTheEdiDataAndItsAttachmentsAndAnswersWithAnMdn()
    {
        string body = "--b\r\nContent-Type: application/edi-x12\r\n\r\n" + Edi + "\r\n" +
                      "--b\r\nContent-Type: text/plain\r\nContent-Disposition: attachment; filename=\"note.txt\"\r\n\r\nnote\r\n" +
                      "--b\r\nContent-Type: application/pdf\r\nContent-Disposition: attachment; filename=\"a.pdf\"\r\n\r\npdf\r\n--b--\r\n";
        var receiver = Receive("multipart/related; boundary=\"b\"", Encoding.ASCII.GetBytes(body));

        Assert.Equal("partnerA", receiver.AS2From);
        Assert.Equal("eftserver", receiver.AS2To);
        Assert.Equal("<m1@partnerA>", receiver.MessageID);
        Assert.Equal("mdn@partnerA", receiver.MDNTo);
        Assert.Equal("http://partnerA/mdn", receiver.ReceiptDeliveryOption);
        Assert.Equal("application/edi-x12", receiver.EDIType);
        // The EDI part has no file name, so the stored file is named after the Message-ID without
        // its angle brackets: "<m1@partnerA>" gives "m1@partnerA".
        Assert.Equal(Path.Combine(m_incoming, "m1@partnerA"), receiver.EDIFile);
        Assert.Equal(Edi, File.ReadAllText(receiver.EDIFile));
        Assert.Equal(2, receiver.AttachmentCount);
        // Attachments are numbered from 1 in the order their parts appear; index 0 and index 3,
        // past the two attachments, both give empty strings.
        Assert.Equal("note", File.ReadAllText(receiver.Attachment(1)));
        Assert.Equal("text/plain", receiver.AttachmentType(1));
        Assert.Equal("pdf", File.ReadAllText(receiver.Attachment(2)));
        Assert.Equal("application/pdf", receiver.AttachmentType(2));
        Assert.Equal("", receiver.Attachment(0));
        Assert.Equal("", receiver.AttachmentType(3));
        Assert.Equal(CompressionFormats.cfNone, receiver.CompressionFormat);
        Assert.Equal(0, receiver.ScanResult);
        // No receipt text exists until CreateMDNReceipt runs.
        Assert.Equal("", receiver.MDNReceiptContent);

        receiver.CreateMDNReceipt("Received.");
        Assert.Contains("AS2-To: partnerA", receiver.MDNReceiptHeaders);
        Assert.StartsWith("Received.", receiver.MDNReceiptContent);
        Assert.Equal(receiver.MDNReceiptContent, Encoding.UTF8.GetString(receiver.MDNReceiptContentB));
        // The receipt carries the MIC that the receiver computed, which the sender later compares
        // with its own.
        Assert.Contains("Received-Content-MIC: " + receiver.MDNMICValue, receiver.MDNReceiptContent);
        // Config with "name=value" sets the value and returns it; with the name alone it reads the
        // value back.
        Assert.Equal("7bit", receiver.Config("ContentTransferEncoding=7bit"));
        Assert.Equal("7bit", receiver.Config("ContentTransferEncoding"));
    }

    [Fact]
    public void ReceiverInflatesCompressedDataAndReadsTheEntityItHolds()
    {
        byte[] entity = Encoding.ASCII.GetBytes("Content-Type: application/EDIFACT\r\nContent-Disposition: attachment; filename=\"order.edi\"\r\n\r\n" + Edi);
        var compressed = new MemoryStream();
        // DeflateStream writes bare deflate data with no header, so two header bytes are written
        // ahead of it by hand; the receiver is expected to report this stream as cfZLIB.
        compressed.Write(new byte[] { 0x78, 0x9c }, 0, 2);
        // Disposing the DeflateStream flushes its last block before ToArray reads the buffer;
        // leaveOpen keeps the MemoryStream open for that read.
        using (var deflate = new DeflateStream(compressed, CompressionMode.Compress, true))
            deflate.Write(entity, 0, entity.Length);
        var receiver = Receive("application/pkcs7-mime; smime-type=compressed-data", compressed.ToArray());
        Assert.Equal(CompressionFormats.cfZLIB, receiver.CompressionFormat);
        Assert.Equal("application/EDIFACT", receiver.EDIType);
        // Here the entity names itself, so its Content-Disposition filename "order.edi" is used
        // instead of the Message-ID.
        Assert.Equal(Path.Combine(m_incoming, "order.edi"), receiver.EDIFile);
        Assert.Equal(Edi, File.ReadAllText(receiver.EDIFile));
    }

    [Fact]
    public void SenderVerifiesTheReceiptOfTheSameContent()
    {
        var receiver = Receive("application/edi-x12", Encoding.ASCII.GetBytes(Edi));
        receiver.CreateMDNReceipt("The message has been received.");
        var sender = SenderOf(receiver, receiver.MDNReceiptContent);
        sender.URL = "http://127.0.0.1/as2";
        sender.Subject = "order";
        sender.AS2From = "eftserver";
        sender.AS2To = "partnerA";
        sender.EDIType = "application/edi-x12";
        // None of these sender settings is asserted; VerifyReceipt below is expected to pass with
        // them in place.
        sender.CompressionFormat = CompressionFormats.cfZLIB;
        sender.EncryptingAlgorithm = "3DES";
        sender.MDNTo = "eftserver";
        sender.MDNOptions = "signed-receipt-protocol=optional, pkcs7-signature; signed-receipt-micalg=optional, sha1";
        sender.SetSigningCert(new byte[] { 1 }, "secret");
        sender.RecipientCert = "partner certificate";
        sender.ProxyServer = "127.0.0.1";
        sender.ProxyPort = 3128;
        sender.Config("LogLevel=1");

        // Both sides read the same stored EDI file, so the sender's MIC of the original content is
        // expected to equal the receiver's.
        Assert.Equal(receiver.MDNMICValue, sender.OriginalContentMIC);
        Assert.EndsWith("@" + sender.LocalHost + ">", sender.MessageID);
        sender.VerifyReceipt();
        Assert.Equal("The message has been received.", sender.ReceiptMessage);
    }

    [Fact]
    public void SenderRefusesAReceiptWithAnotherMicOrAFailedDisposition()
    {
        var receiver = Receive("application/edi-x12", Encoding.ASCII.GetBytes(Edi));
        receiver.CreateMDNReceipt("Received.");
        // Swapping the MIC in the receipt text makes it differ from the sender's own MIC, so
        // VerifyReceipt is expected to throw.
        string otherMic = receiver.MDNReceiptContent.Replace(receiver.MDNMICValue, "AAAA, sha1");
        Assert.ThrowsAny<Exception>(() => SenderOf(receiver, otherMic).VerifyReceipt());
        // This step relies on the receipt holding "; processed"; without that text, Replace would
        // leave the receipt unchanged and VerifyReceipt would have no reason to fail.
        string failed = receiver.MDNReceiptContent.Replace("; processed", "; processed/error: decryption-failed");
        Assert.ThrowsAny<Exception>(() => SenderOf(receiver, failed).VerifyReceipt());
    }

    [Fact]
    public void CleanerRunsUnderTheLibraryLock()
    {
        lock (LibraryLocker.Instance)
        {
            // While this thread holds the lock, constructing the cleaner on another thread should
            // block, so the 200 ms wait times out and returns false.
            var done = System.Threading.Tasks.Task.Run(() => new AS2Cleaner());
            Assert.False(done.Wait(200));
        }
        // Once the lock is released, construction completes on this thread.
        Assert.IsType<AS2Cleaner>(new AS2Cleaner());
    }
}
