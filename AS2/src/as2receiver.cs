/*
 * Wraps the library's As2receiver component in a COM-visible class so callers can feed in an
 * incoming AS2 request, run parsing or processing, and read back message fields, attachments and
 * MDN receipt data. The constructor creates and licenses the component, then tries to set its log
 * directory from a value in the local machine registry. Every member forwards one call or property
 * access to the component inside a lock on the object shared with AS2Sender and AS2Cleaner, so
 * only one such call runs at a time across the process. Inputs go through write-only setters and
 * results through read-only getters.
 */
using System;
using System.Security;
using Microsoft.Win32;
using nsoftware.IPWorksEDI;
using System.Runtime.InteropServices;

[ClassInterface(ClassInterfaceType.AutoDual)]
public class AS2Receiver
{
    /// <summary>
    /// Created once in the constructor and never replaced, so every member below reaches the same
    /// component through this field.
    /// </summary>
    private As2receiver m_receiver;
    public AS2Receiver()
    {
        lock (locker())
        {
            m_receiver = new As2receiver();
            m_receiver.RuntimeLicense = licx.RuntimeLicense;
        }
        // Any failure here is swallowed and leaves LogDirectory unassigned: a missing key makes
        // OpenSubKey return null so GetValue throws, and a missing value makes GetValue return
        // null so ToString throws.
        try
        {
            RegistryKey hkLocalMachine = Registry.LocalMachine;
            RegistryKey hkAS2 = hkLocalMachine.OpenSubKey(@"SOFTWARE\CaldaVel Inc.\EFT Server 5.0\AS2");
            string logDirectory;
            using (hkAS2)
                logDirectory = hkAS2.GetValue("LogDirectory").ToString();
            lock (locker())
            {
                m_receiver.LogDirectory = logDirectory;
            }
        }
        catch(Exception)
        {
        }
    }


    public void SetCertificate(byte[] certificate, string password)
    {
        lock (locker())
        {
            // Builds the certificate from a PEM key blob of the given bytes and password, passing
            // "*" as the subject argument.
            m_receiver.Certificate = new Certificate(nsoftware.IPWorksEDI.CertStoreTypes.cstPEMKeyBlob, certificate, password, "*");
        }
    }


    public string SignerCert
    {
        set
        {
            // The string goes to the Certificate constructor as is, with no store type or
            // password, unlike SetCertificate.
            lock (locker()) { m_receiver.SignerCert = new Certificate(value); }
        }
    }


    public string RequestHeaders
    {
        set
        {
            lock (locker()) { m_receiver.RequestHeadersString = value; }
        }
    }


    public string Request
    {
        set
        {
            lock (locker()) { m_receiver.Request = value; }
        }
    }


    public byte[] RequestB
    {
        set
        {
            lock (locker()) { m_receiver.RequestB = value; }
        }
    }


    public string IncomingDir
    {
        set
        {
            lock (locker()) { m_receiver.IncomingDir = value; }
        }
    }


    public string MessageID
    {
        get
        {
            // Each getter copies the value into a local inside the lock and returns after the lock
            // is released, so the lock covers only the component read.
            string result;
            lock (locker())
            {
                result = m_receiver.MessageId;
            }
            return result;
        }
    }


    public string AS2From
    {
        get
        {
            string result;
            lock (locker())
            {
                result = m_receiver.AS2From;
            }
            return result;
        }
    }


    public string AS2To
    {
        get
        {
            string result;
            lock (locker())
            {
                result = m_receiver.AS2To;
            }
            return result;
        }
    }


    public string EDIType
    {
        get
        {
            string result;
            lock (locker())
            {
                // Reads through the component's EDIData object, the same path AS2Sender uses to
                // set EDIType and EDIFile.
                result = m_receiver.EDIData.EDIType;
            }
            return result;
        }
    }


    public string EDIFile
    {
        get
        {
            string result;
            lock (locker())
            {
                result = m_receiver.EDIData.FileName;
            }
            return result;
        }
    }


    public int AttachmentCount
    {
        get
        {
            int result;
            lock (locker())
            {
                result = m_receiver.Attachments.Count;
            }
            return result;
        }
    }


    public CompressionFormats CompressionFormat
    {
        get
        {
            CompressionFormats result;
            lock (locker())
            {
                // Converts the library's compression enum to the local CompressionFormats by
                // numeric value, so 0 maps to cfNone and 1 to cfZLIB; any other number passes
                // through as an unnamed value.
                result = (CompressionFormats)m_receiver.CompressionFormat;
            }
            return result;
        }
    }


    public string ReceiptDeliveryOption
    {
        get
        {
            string result;
            lock (locker())
            {
                result = m_receiver.ReceiptDeliveryOption;
            }
            return result;
        }
    }


    public string MDNTo
    {
        get
        {
            string result;
            lock (locker())
            {
                result = m_receiver.MDNTo;
            }
            return result;
        }
    }


    public string MDNReceiptHeaders
    {
        get
        {
            string result;
            lock (locker())
            {
                // When no receipt is present, the MDN getters return an empty string, or an empty
                // array for MDNReceiptContentB, instead of dereferencing a null MDNReceipt.
                result = m_receiver.MDNReceipt != null ? m_receiver.MDNReceipt.Headers : "";
            }
            return result;
        }
    }


    public string MDNReceiptContent
    {
        get
        {
            string result;
            lock (locker())
            {
                result = m_receiver.MDNReceipt != null ? m_receiver.MDNReceipt.Content : "";
            }
            return result;
        }
    }


    public byte[] MDNReceiptContentB
    {
        get
        {
            byte[] result;
            lock (locker())
            {
                result = m_receiver.MDNReceipt != null ? m_receiver.MDNReceipt.ContentB : new byte[0];
            }
            return result;
        }
    }


    public string MDNMICValue
    {
        get
        {
            string result;
            lock (locker())
            {
                result = m_receiver.MDNReceipt != null ? m_receiver.MDNReceipt.MICValue : "";
            }
            return result;
        }
    }


    public int ScanResult
    {
        get
        {
            int result;
            lock (locker())
            {
                result = m_receiver.ScanResult;
            }
            return result;
        }
    }


    /// <summary>
    /// Indexes are 1-based: with two attachments, index 2 reads Attachments[1], while 0 or 3 give
    /// an empty string instead of an exception.
    /// </summary>
    public string Attachment(int index)
    {
        string result;
        lock (locker())
        {
            result = (index >= 1 && index <= m_receiver.Attachments.Count) ? m_receiver.Attachments[index - 1].FileName : "";
        }
        return result;
    }


    public string AttachmentType(int index)
    {
        string result;
        lock (locker())
        {
            // Same 1-based range check as Attachment, returning the content type or an empty
            // string.
            result = (index >= 1 && index <= m_receiver.Attachments.Count) ? m_receiver.Attachments[index - 1].ContentType : "";
        }
        return result;
    }


    public void ParseRequest()
    {
        lock (locker()) { m_receiver.ParseRequest(); }
    }


    public void ProcessRequest()
    {
        lock (locker()) { m_receiver.ProcessRequest(); }
    }


    public void CreateMDNReceipt(string text)
    {
        // Passes empty strings for the first two arguments, so only the text comes from the
        // caller.
        lock (locker()) { m_receiver.CreateMDNReceipt("", "", text); }
    }


    public string Config(string strConfigurationString)
    {
        string result;
        lock (locker())
        {
            result = m_receiver.Config(strConfigurationString);
        }
        return result;
    }


    /// <summary>
    /// Every instance returns the same static object, so locking here also excludes concurrent
    /// AS2Sender and AS2Cleaner calls.
    /// </summary>
    private object locker() { return LibraryLocker.Instance; }
}
