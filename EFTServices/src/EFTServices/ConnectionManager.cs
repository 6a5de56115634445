/*
 * Keeps a process-wide pool of EFT server connections so callers reuse an idle one with the same
 * host, port, admin username and admin password instead of connecting on every call. getConnection
 * either hands out such an idle connection or creates, connects and pools a new one. It marks the
 * connection used, and the caller gives it back through Connection.Close or Dispose, which clear
 * the used flag and stamp LastUsedTime. A background health thread, started on the first
 * getConnection call, closes connected connections left idle too long and drops disconnected ones.
 * Pool counts are published to per-process performance counters.
 */
namespace CaldaVel.EFTServices
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;

    /// <summary>
    /// ConnectionManager maintain multiple connection to EFT Servers
    /// This increase performance by not opening the connection object each call
    /// </summary>
    public static class ConnectionManager
    {
        const int MAX_CONN_POOL  = -1;
        /// <summary>
        /// Idle limit in seconds. An unused connection whose LastUsedTime is more than 10 seconds
        /// old is torn down on the next health pass. With a 10 second pass interval, a connection
        /// released at time T is closed somewhere between about T+10 and T+20 seconds.
        /// </summary>
        const int IDLE_TIMEOUT   = 10; //  seconds
        /// <summary>
        /// Pause in seconds between health passes in HealthWorking.
        /// </summary>
        const int HEALTH_INTERVAL = 10; //  seconds

        /// <summary>
        /// Holds both in-use and idle connections. Every read or change of this list in this class
        /// happens inside lock(typeof(ConnectionManager)), which getConnection and checkHealth
        /// share.
        /// </summary>
        internal static List<Connection> ConnectionPool = new List<Connection>();
        
        /// <summary>
        /// HealthThread is thread that maintain the connection pool
        /// </summary>
        private static Thread HealthThread = new Thread(HealthWorking);

        /// <summary>
        /// The process name is used as the counter instance name, so each process writes its own
        /// counter set within the multi-instance category.
        /// </summary>
        static Process CurrentProcess = Process.GetCurrentProcess();

        /// <summary>
        /// StartHealthProcess maintain the connection pool
        /// In particular it test connection pool for idled (unused) connections
        /// and drop them out of the connection pool.
        /// </summary>
        static private void StartHealthProcess()
        {
            HealthThread.Priority = ThreadPriority.AboveNormal;
            HealthThread.Name = "ConnectionManagerHealth";
            HealthThread.IsBackground = true;
            // IsBackground lets the process exit without waiting for this endless loop. Start
            // throws if the thread was already started, which is why getConnection checks for
            // Unstarted first.
            HealthThread.Start();
        }

        static private void HealthWorking()
        {
            // Runs for the life of the process, one health pass followed by a sleep of
            // HEALTH_INTERVAL seconds.
            while (true)
            {
                // A background thread reports Running combined with Background. Masking out the
                // Background bit lets this compare equal to plain Running.
                if ((Thread.CurrentThread.ThreadState & ~System.Threading.ThreadState.Background) == System.Threading.ThreadState.Running)
                {
                    checkHealth();
                }
                Thread.Sleep(HEALTH_INTERVAL * 1000);
            }
        }

        static private void checkHealth()
        {
            // Counters are opened writable (readOnly false) on each pass and closed at the end of
            // it.
            PerformanceCounter NumberofPooledConnections = new PerformanceCounter(@"EFT$SFTPCOMINTERFACE:Connections", "NumberofPooledConnections", CurrentProcess.ProcessName, false);
            PerformanceCounter NumberofActiveConnections = new PerformanceCounter(@"EFT$SFTPCOMINTERFACE:Connections", "NumberofActiveConnections", CurrentProcess.ProcessName, false);
            PerformanceCounter NumberofInactiveConnections = new PerformanceCounter(@"EFT$SFTPCOMINTERFACE:Connections", "NumberofInactiveConnections", CurrentProcess.ProcessName, false);
            PerformanceCounter NumberofDeadConnections = new PerformanceCounter(@"EFT$SFTPCOMINTERFACE:Connections", "NumberofDeadConnections", CurrentProcess.ProcessName, false);


            // Same lock as getConnection, so the pool cannot change while it is classified and
            // pruned. When called from getConnection the lock is already held by the same thread,
            // and re-entering it is allowed.
            lock (typeof(ConnectionManager))
            {
                NumberofPooledConnections.RawValue = ConnectionPool.Count;
                // Active and inactive are reset and rebuilt by the increments below, while the
                // pooled counter starts from the current list size.
                NumberofInactiveConnections.RawValue = 0;
                NumberofActiveConnections.RawValue = 0;

                ConnectionPool.ForEach(delegate(Connection connection)
                {
                    // If Connection Pooled but Server Object is Null, set Pool to Disconnected
                    if (connection.IServer == null)
                    {
                        // A pooled connection with no server object is marked Disconnected so the
                        // RemoveAll below drops it.
                        connection._State = ServerStateTypes.Disconnected;
                    }

                    if (!connection.IsConnectionUsed)
                    {
                        // LastUsedTime is set when the caller releases the connection, so this
                        // measures how long it has sat unused.
                        if ((DateTime.Now - connection.LastUsedTime).TotalSeconds > IDLE_TIMEOUT)
                        {
                            // Only a Connected idle connection is torn down. The dead counter is
                            // incremented and is not reset here, so it grows across passes until
                            // getConnection's first call or StopHealthProcess zeroes it.
                            if (connection.State == ServerStateTypes.Connected)
                            {
                                NumberofDeadConnections.Increment();
                                // Ends the server session, releases the COM object's references,
                                // then clears IServer and marks the connection Disconnected so it
                                // is removed below.
                                connection.IServer.Close();

                                // release server
                                if (System.Runtime.InteropServices.Marshal.IsComObject(connection.IServer))
                                    while (System.Runtime.InteropServices.Marshal.ReleaseComObject(connection.IServer) > 0) ;

                                connection.IServer = null;
                                connection._State = ServerStateTypes.Disconnected;
                            }
                            else
                            {
                                // Idle past the limit but not Connected; it is counted inactive
                                // and is still removed below if its state is Disconnected.
                                NumberofInactiveConnections.Increment();
                            }
                        }
                        else
                        {
                            NumberofInactiveConnections.Increment();
                        }
                    }
                    else
                    {
                        NumberofActiveConnections.Increment();
                    }
                });

                // Drops every Disconnected or server-less connection, including those just torn
                // down in the loop above.
                int RemovedCount = ConnectionPool.RemoveAll(delegate(Connection item)
                {
                    if (item.State == ServerStateTypes.Disconnected || item.IServer == null)
                        return true;

                    return false;
                });

                // Corrects the pooled count for removals; for example, 5 pooled with 2 torn down
                // leaves 3.
                NumberofPooledConnections.RawValue -= RemovedCount;


                NumberofPooledConnections.Close();
                NumberofActiveConnections.Close();
                NumberofInactiveConnections.Close();
                NumberofDeadConnections.Close();
            }
        }


        /// <summary>
        /// StopHealthProcess stops the health thread
        /// and resets the connection pool performance counters.
        /// </summary>
        static private void StopHealthProcess()
        {
            HealthThread.Abort();
            PerformanceCounter NumberofPooledConnections = new PerformanceCounter(@"EFT$SFTPCOMINTERFACE:Connections", "NumberofPooledConnections", CurrentProcess.ProcessName, false);
            PerformanceCounter NumberofActiveConnections = new PerformanceCounter(@"EFT$SFTPCOMINTERFACE:Connections", "NumberofActiveConnections", CurrentProcess.ProcessName, false);
            PerformanceCounter NumberofInactiveConnections = new PerformanceCounter(@"EFT$SFTPCOMINTERFACE:Connections", "NumberofInactiveConnections", CurrentProcess.ProcessName, false);
            PerformanceCounter NumberofDeadConnections = new PerformanceCounter(@"EFT$SFTPCOMINTERFACE:Connections", "NumberofDeadConnections", CurrentProcess.ProcessName, false);

            // All four counters are zeroed so monitoring shows an empty pool.
            NumberofPooledConnections.RawValue = 0;
            NumberofActiveConnections.RawValue = 0;
            NumberofInactiveConnections.RawValue = 0;
            NumberofDeadConnections.RawValue = 0;

            NumberofPooledConnections.Close();
            NumberofActiveConnections.Close();
            NumberofInactiveConnections.Close();
            NumberofDeadConnections.Close();
        }
        
        /// <summary>
        /// Registers the connection pool performance counters where they don't exist yet
        /// </summary>
        static private void RegisterCounters()
        {
            // The category and its four NumberOfItems32 counters are created only once; later
            // calls find it and do nothing.
            if (!PerformanceCounterCategory.Exists(@"EFT$SFTPCOMINTERFACE:Connections"))
            {
                CounterCreationDataCollection counters = new CounterCreationDataCollection();
                foreach (string name in new string[] { "NumberofPooledConnections", "NumberofActiveConnections", "NumberofInactiveConnections", "NumberofDeadConnections" })
                {
                    counters.Add(new CounterCreationData(name, name, PerformanceCounterType.NumberOfItems32));
                }
                // MultiInstance allows one instance per process name, matching the instance name
                // used everywhere in this class.
                PerformanceCounterCategory.Create(@"EFT$SFTPCOMINTERFACE:Connections", "EFT Server connection pool", PerformanceCounterCategoryType.MultiInstance, counters);
            }
        }

        /// <summary>
        /// Search ConnectionPool for avaialable, unused, connection
        /// </summary>
        /// <returns>Connection in the connection pool</returns>
        public static Connection getConnection(string Host, int Port, string AdminUsername, string AdminPassword)
        {
            // The whole lookup, including the network Connect call, runs under the lock, so
            // concurrent callers are served one at a time.
            lock (typeof(ConnectionManager))
            {
                PerformanceCounter NumberofPooledConnections;
                Connection newConnection;
                // Must run before any counter in the category is constructed.
                RegisterCounters();
                NumberofPooledConnections = new PerformanceCounter(@"EFT$SFTPCOMINTERFACE:Connections", "NumberofPooledConnections", CurrentProcess.ProcessName, false);           

                // If Health Thread has not been started yet, start it
                if (HealthThread.ThreadState == System.Threading.ThreadState.Unstarted)
                {                    
                    PerformanceCounter NumberofActiveConnections = new PerformanceCounter(@"EFT$SFTPCOMINTERFACE:Connections", "NumberofActiveConnections", CurrentProcess.ProcessName, false);
                    PerformanceCounter NumberofInactiveConnections = new PerformanceCounter(@"EFT$SFTPCOMINTERFACE:Connections", "NumberofInactiveConnections", CurrentProcess.ProcessName, false);
                    PerformanceCounter NumberofDeadConnections = new PerformanceCounter(@"EFT$SFTPCOMINTERFACE:Connections", "NumberofDeadConnections", CurrentProcess.ProcessName, false);

                    // First call only: counters left over from an earlier run are zeroed before
                    // the health thread begins reporting.
                    NumberofPooledConnections.RawValue = 0;
                    NumberofActiveConnections.RawValue = 0;
                    NumberofInactiveConnections.RawValue = 0;
                    NumberofDeadConnections.RawValue = 0;

                    NumberofPooledConnections.Close();
                    NumberofActiveConnections.Close();
                    NumberofInactiveConnections.Close();
                    NumberofDeadConnections.Close();

                    // Same thread setup as StartHealthProcess, done here under the lock so only
                    // one caller can start the thread.
                    HealthThread.Priority = ThreadPriority.AboveNormal;
                    HealthThread.Name = "ConnectionManagerHealth";
                    HealthThread.IsBackground = true;
                    HealthThread.Start();
                }

                // If ConnectionPool is empty, create new connection
                if (ConnectionPool.Count < 1)
                {
                    // Empty-pool path. The connection is added to the pool only after Connect
                    // returns, so a failing Connect leaves the pool empty and the exception
                    // reaches the caller.
                    newConnection = new Connection();

                    // Save Connection Info for future reuse comparison
                    newConnection.connectioninfo.Host = Host;
                    // The stored connection info is what later getConnection calls compare against
                    // to decide on reuse.
                    newConnection.connectioninfo.Port = Port;
                    newConnection.connectioninfo.AdminUsername = AdminUsername;
                    newConnection.connectioninfo.AdminPassword = AdminPassword;

                    // Connect to EFT Server
                    newConnection.IServer.Connect(Host, Port, AdminUsername, AdminPassword);

                    // Mark this connection object as inused
                    newConnection.IsConnectionUsed = true;

                    // Mark internal state as Connected
                    newConnection._State = ServerStateTypes.Connected;

                    // Add new connection to pool
                    ConnectionPool.Add(newConnection);

                    // Increment Monitoring
                    PerformanceCounter NumberofActiveConnections = new PerformanceCounter(@"EFT$SFTPCOMINTERFACE:Connections", "NumberofActiveConnections", CurrentProcess.ProcessName, false);
                    // Set directly to 1 because the pool held no entries before this one.
                    NumberofActiveConnections.RawValue = 1;
                    NumberofPooledConnections.RawValue = 1;
                    NumberofActiveConnections.Close();
                    NumberofPooledConnections.Close();
                }
                else
                {
                    // Match the Host, Port, AdminUsername and AdminPassword for reuse.
                    // It's no use to have many many connection objects into the same EFT server pool

                    // Match found?
                    bool Found = false;

                    // in case item found, store it's index
                    int FoundIndex = 0;

                    // Returns the index of the first idle connection whose four values all match
                    // exactly with case-sensitive string equality, or -1 if none matches.
                    FoundIndex = ConnectionPool.FindIndex(delegate(Connection connection)
                    {
                        // These are unused connections 
                        // and has the same (Host, Port, AdminUsername and AdminPassword)
                        if (!connection.IsConnectionUsed &&
                            connection.connectioninfo.Host == Host &&
                            connection.connectioninfo.Port == Port &&
                            connection.connectioninfo.AdminUsername == AdminUsername &&
                            connection.connectioninfo.AdminPassword == AdminPassword)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    });
                    Found = FoundIndex > -1;


                    if (Found)
                    {
                        // Mark Used Flag to true
                        ConnectionPool[FoundIndex].IsConnectionUsed = true;
                        // Marked used while the lock is held, so no other caller can be handed the
                        // same connection.
                        newConnection = ConnectionPool[FoundIndex];
                    }
                    else
                    {
                        // Create a new connection
                        newConnection = new Connection();

                        // Save Connection Info for future reuse comparison
                        newConnection.connectioninfo.Host = Host;
                        // No idle match: a new connection is built and connected exactly as in the
                        // empty-pool path.
                        newConnection.connectioninfo.Port = Port;
                        newConnection.connectioninfo.AdminUsername = AdminUsername;
                        newConnection.connectioninfo.AdminPassword = AdminPassword;

                        // Connect to EFT Server
                        newConnection.IServer.Connect(Host, Port, AdminUsername, AdminPassword);

                        // Mark this connection object as inused
                        newConnection.IsConnectionUsed = true;

                        // Mark internal state as Connected
                        newConnection._State = ServerStateTypes.Connected;

                        // Add new connection to pool
                        ConnectionPool.Add(newConnection);
                    }

                    // Check Health
                    checkHealth();
                    // The health pass above already refreshed the pooled, active and inactive
                    // counters, including the connection just handed out, which counts as active.
                    NumberofPooledConnections.Close();
                }

                // The returned connection stays marked used until the caller calls Close or
                // Dispose. Until then the health pass counts it as active and never tears it down.
                return newConnection;
            }
        }
    }
}
