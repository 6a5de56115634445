/// <summary>
/// Local integer enums; CompressionFormats converts to and from the library's enum by numeric
/// value.
/// </summary>
public enum CertStoreTypes : int
{
    sstUser = 0,
    sstMachine = 1,
    sstPFXFile = 2,
    sstPFXBlob = 3,
    sstPEMKey = 4,
}


public enum CompressionFormats : int
{
    cfNone = 0,
    cfZLIB = 1,
}
