/// <summary>
/// Holds the runtime license string that both wrappers assign to their component during
/// construction.
/// </summary>
internal static class licx
{
    internal const string RuntimeLicense = "YOUR_RUNTIME_LICENSE";
}
