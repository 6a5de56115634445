/*
 * Construction forces a garbage collection, waits for pending finalizers, then collects again to
 * reclaim what they freed, all under the shared lock.
 */
using System;
using System.Runtime.InteropServices;

[ClassInterface(ClassInterfaceType.AutoDual)]
public class AS2Cleaner
{
    public AS2Cleaner()
    {
        lock (locker())
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
    }


    private object locker() { return LibraryLocker.Instance; }
}
