/*
 * Runs both ends of one AS2 exchange in one process: an AS2Receiver parses and processes a saved
 * request into files under the incoming folder and builds an MDN, and an AS2Sender then checks
 * that MDN. The calls must run in this order: ParseRequest, ProcessRequest, CreateMDNReceipt, then
 * VerifyReceipt. The exit code is 2 for a wrong argument count, 1 for a refused receipt and 0 for
 * a verified one.
 */
using System;
using System.IO;

// Does EFT Server's part: receives one AS2 message, then verifies its MDN as the sender of that EDI file.
// Usage: AS2Example.exe <request headers file> <request body file> <incoming folder>
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: AS2Example.exe <request headers file> <request body file> <incoming folder>");
            return 2;
        }
        var receiver = new AS2Receiver();
        receiver.RequestHeaders = File.ReadAllText(args[0]);
        receiver.RequestB = File.ReadAllBytes(args[1]);
        receiver.IncomingDir = args[2];
        receiver.ParseRequest();
        Console.WriteLine("AS2From: {0}\nAS2To: {1}\nMessageID: {2}\nMDNTo: {3}\nReceiptDeliveryOption: {4}",
            receiver.AS2From, receiver.AS2To, receiver.MessageID, receiver.MDNTo, receiver.ReceiptDeliveryOption);
        receiver.ProcessRequest();
        Console.WriteLine("EDIType: {0}\nEDIFile: {1}\nCompressionFormat: {2}\nScanResult: {3}\nAttachmentCount: {4}",
            receiver.EDIType, receiver.EDIFile, receiver.CompressionFormat, receiver.ScanResult, receiver.AttachmentCount);
        for (int i = 1; i <= receiver.AttachmentCount; i++)
            Console.WriteLine("Attachment {0}: {1} ({2})", i, receiver.Attachment(i), receiver.AttachmentType(i));
        receiver.CreateMDNReceipt("The AS2 message has been received.");
        Console.WriteLine("MDN headers:\n{0}\nMDN content:\n{1}\nMDN MIC: {2}", receiver.MDNReceiptHeaders, receiver.MDNReceiptContent, receiver.MDNMICValue);

        var sender = new AS2Sender();
        // The sender is given the file the receiver just wrote, so the receipt is checked against
        // the very content that arrived.
        sender.EDIFile = receiver.EDIFile;
        sender.SetMDNReceipt(receiver.MDNReceiptHeaders, receiver.MDNReceiptContentB);
        try
        {
            // Any exception here counts as a refusal and gives exit code 1.
            sender.VerifyReceipt();
            Console.WriteLine("Receipt verified: {0}", sender.ReceiptMessage);
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Receipt refused: {0}", ex.Message);
            return 1;
        }
    }
}
