/*
 * Wraps the library's As2sender component in a COM-visible class. Callers set addressing, EDI
 * content, compression, encryption, MDN, certificate and proxy options through write-only
 * properties, then read message details back or verify a returned MDN receipt. The constructor
 * creates and licenses the component and tries to set its log directory from the same registry
 * value the receiver reads. Each member runs its component access under the process-wide lock from
 * LibraryLocker, which is shared with AS2Receiver and AS2Cleaner.
 */
using System;
using System.Security;
using Microsoft.Win32;
using nsoftware.IPWorksEDI;
using System.Runtime.InteropServices;

[ClassInterface(ClassInterfaceType.AutoDual)]
public class AS2Sender
{
    private As2sender m_sender;
    public AS2Sender()
    {
        lock (locker())
        {
            m_sender = new As2sender();
            m_sender.RuntimeLicense = licx.RuntimeLicense;
        }
        // A missing key or value makes the read throw; the exception is caught here, so
        // LogDirectory simply stays unassigned.
        try
        {
            RegistryKey hkLocalMachine = Registry.LocalMachine;
            RegistryKey hkAS2 = hkLocalMachine.OpenSubKey(@"SOFTWARE\CaldaVel Inc.\EFT Server 5.0\AS2");
            string logDirectory;
            using (hkAS2)
                logDirectory = hkAS2.GetValue("LogDirectory").ToString();
            lock (locker())
            {
                m_sender.LogDirectory = logDirectory;
            }
        }
        catch (Exception)
        {
        }
    }


    public string URL
    {
        set
        {
            lock (locker()) { m_sender.URL = value; }
        }
    }


    public string Subject
    {
        set
        {
            lock (locker()) { m_sender.Subject = value; }
        }
    }


    public string AS2From
    {
        set
        {
            lock (locker()) { m_sender.AS2From = value; }
        }
    }


    public string AS2To
    {
        set
        {
            lock (locker()) { m_sender.AS2To = value; }
        }
    }


    public string EDIType
    {
        set
        {
            lock (locker()) { m_sender.EDIData.EDIType = value; }
        }
    }


    public string EDIFile
    {
        set
        {
            lock (locker()) { m_sender.EDIData.FileName = value; }
        }
    }


    public CompressionFormats CompressionFormat
    {
        set
        {
            // Casts the local enum to the library's enum by numeric value, so cfZLIB (1) becomes
            // the library value 1.
            lock (locker()) { m_sender.CompressionFormat = (nsoftware.IPWorksEDI.CompressionFormats)value; }
        }
    }


    public string EncryptingAlgorithm
    {
        set
        {
            lock (locker()) { m_sender.EncryptingAlgorithm = value; }
        }
    }


    public string MDNDeliveryOption
    {
        set
        {
            lock (locker()) { m_sender.MDNDeliveryOption = value; }
        }
    }


    public string MDNTo
    {
        set
        {
            lock (locker()) { m_sender.MDNTo = value; }
        }
    }


    public string MDNOptions
    {
        set
        {
            lock (locker()) { m_sender.MDNOptions = value; }
        }
    }


    public void SetSigningCert(byte[] certificate, string password)
    {
        lock (locker())
        {
            // Same PEM key blob construction as AS2Receiver.SetCertificate, with "*" passed as the
            // subject argument.
            m_sender.SigningCert = new Certificate(nsoftware.IPWorksEDI.CertStoreTypes.cstPEMKeyBlob, certificate, password, "*");
        }
    }


    public string RecipientCert
    {
        set
        {
            // The recipient certificate is built straight from the string, with no store type or
            // password.
            lock (locker()) { m_sender.RecipientCert = new Certificate(value); }
        }
    }


    public string ProxyServer
    {
        set
        {
            // Proxy fields are set one at a time on the component's Proxy object, each under its
            // own lock, so another locked call may run between two of these setters.
            lock (locker()) { m_sender.Proxy.Server = value; }
        }
    }


    public int ProxyPort
    {
        set
        {
            lock (locker()) { m_sender.Proxy.Port = value; }
        }
    }


    public string ProxyUser
    {
        set
        {
            lock (locker()) { m_sender.Proxy.User = value; }
        }
    }


    public string ProxyPassword
    {
        set
        {
            lock (locker()) { m_sender.Proxy.Password = value; }
        }
    }


    public string MessageID
    {
        get
        {
            string result;
            lock (locker())
            {
                result = m_sender.MessageId;
            }
            return result;
        }
    }


    public string LocalHost
    {
        get
        {
            string result;
            lock (locker())
            {
                result = m_sender.LocalHost;
            }
            return result;
        }
    }


    public string OriginalContentMIC
    {
        get
        {
            string result;
            lock (locker())
            {
                result = m_sender.OriginalContentMIC;
            }
            return result;
        }
    }


    public string ReceiptMessage
    {
        get
        {
            string result;
            lock (locker())
            {
                result = m_sender.MDNReceipt.Message;
            }
            return result;
        }
    }


    public void SetMDNReceipt(string headers, byte[] content)
    {
        lock (locker())
        {
            // Replaces the component's receipt with a new object built from the given headers and
            // bytes on each call.
            m_sender.MDNReceipt = new MDNReceipt(headers, content);
        }
    }


    public void VerifyReceipt() 
    {
        lock (locker()) { m_sender.VerifyReceipt(); }
    }


    public void Config(string strConfigurationString)
    {
        lock (locker())
        {
            // The component's Config result is dropped here, unlike AS2Receiver.Config, which
            // returns it.
            m_sender.Config(strConfigurationString);
        }
    }


    /// <summary>
    /// Returns the shared static lock object, the same one AS2Receiver and AS2Cleaner lock on.
    /// </summary>
    private object locker() { return LibraryLocker.Instance; }
}
