/// <summary>
/// Holds one process-wide object that every AS2 wrapper class locks on.
/// </summary>
internal class LibraryLocker
{
    public static object Instance { get { return ms_instance; } }


    private static object ms_instance = new object();
}
