/*
 * Keeps a process-wide registry of meters keyed by name and exposes it through static methods
 * backed by one private instance. Create methods build a meter and register it. Several meters may
 * share a name, so each name maps to a list of them. ProcessPerfCommand turns a text command into
 * printing once, periodic printing or stopping, for every meter under a name. When server remoting
 * is on, the first meter under each name is published on an IPC channel whose port is the
 * application GUID, and other processes reach it through the GetRemote methods with that GUID and
 * name. AppGuid must be set before ServerRemotingEnabled, and both before the meters are created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

namespace Lantedor.Diagnostics.Performance
{
    //===================================================================================
    //===================================================================================
    public class TPerfMonitor
    {
        //===============================================================================
        //===============================================================================
        private TPerfMonitor()
        {
        }

        //===============================================================================
        //===============================================================================
        public static TChronometer CreateChrono( string strChronoName, string strDescription )
        {
            // Registration happens before the meter is returned. By the time the caller sees it,
            // the meter is already listed, and it is also published if it is the first under its
            // name and server remoting is on.
            TChronometer oChrono = new TChronometer( strChronoName, strDescription );
            m_oMySelf.AddMeter( oChrono );
            return oChrono;
        }

        //===============================================================================
        //===============================================================================
        private static T[] GetMeters<T>( string strMeterName ) where T : TPerfMeter
        {
            // GetMeter returns a TPerfMeter[], which an array cast to a derived type never matches.
            TPerfMeter[] arrayMeters = m_oMySelf.GetMeter( strMeterName );
            if ( arrayMeters == null )
            {
                return null;
            }
            return Array.ConvertAll<TPerfMeter, T>( arrayMeters, delegate( TPerfMeter oMeter ) { return oMeter as T; } );
        }

        //===============================================================================
        //===============================================================================
        public static TChronometer[] GetChrono( string strChronoName )
        {
            return GetMeters<TChronometer>( strChronoName );
        }
        //===============================================================================
        //===============================================================================
        public static TChronometer GetRemoteChrono( string strChronoName, Guid guidApp )
        {
            // The URL pairs the application GUID with the meter name. The serving process uses the
            // GUID as its IPC port name (RegisterRemotingChannel) and the meter name as the object
            // URI (AddMeter). So the other process must have enabled server remoting with that
            // GUID, and this process needs ClientRemotingEnabled so that a channel for ipc URLs is
            // registered.
            return (TChronometer)RemotingServices.Connect(
                    typeof( TChronometer ),
                    String.Format( "ipc://{0}/{1}", guidApp.ToString(), strChronoName ) );
        }

        //===============================================================================
        //===============================================================================
        public static TChronometerWithDistribution CreateChronoWithDistribution( string strChronoName, string strDescription, Int64 nIntervalsLengthMicroSecs, Int64 nMaxMeasurementValueMicroSecs )
        {
            // The interval length and upper bound, both in microseconds, are passed unchanged to
            // the meter's constructor.
            TChronometerWithDistribution oChrono = new TChronometerWithDistribution( strChronoName, strDescription, nIntervalsLengthMicroSecs, nMaxMeasurementValueMicroSecs );
            m_oMySelf.AddMeter( oChrono );
            return oChrono;
        }

        //===============================================================================
        //===============================================================================
        public static TChronometerWithDistribution[] GetChronometerWithDistribution( string strChronoName )
        {
            return GetMeters<TChronometerWithDistribution>( strChronoName );
        }
        //===============================================================================
        //===============================================================================
        public static TChronometerWithDistribution GetRemoteChronometerWithDistribution( string strChronoName, Guid guidApp )
        {
            return (TChronometerWithDistribution)RemotingServices.Connect(
                    typeof( TChronometerWithDistribution ),
                    String.Format( "ipc://{0}/{1}", guidApp.ToString(), strChronoName ) );
        }

        //===============================================================================
        //===============================================================================
        public static TFlowmeter CreateFlowmeter( string strFlowmetername, string strDescription )
        {
            // A flowmeter starts counting from this call, since its constructor records the start
            // time.
            TFlowmeter oFlowmeter = new TFlowmeter( strFlowmetername, strDescription );
            m_oMySelf.AddMeter( oFlowmeter );
            return oFlowmeter;
        }

        //===============================================================================
        //===============================================================================
        public static TFlowmeter[] GetFlowmeter( string strFlowmetername )
        {
            return GetMeters<TFlowmeter>( strFlowmetername );
        }
        //===============================================================================
        //===============================================================================
        public static TFlowmeter GetRemoteFlowmeter( string strMeterName, Guid guidApp )
        {
            return (TFlowmeter)RemotingServices.Connect(
                           typeof( TFlowmeter ),
                           String.Format( "ipc://{0}/{1}", guidApp.ToString(), strMeterName ) );
        }

        //===============================================================================
        //===============================================================================
        public static TEventCounter CreateEventCounter( string strEventCounterName, string strDescription )
        {
            TEventCounter oEventCounter = new TEventCounter( strEventCounterName, strDescription );
            m_oMySelf.AddMeter( oEventCounter );
            return oEventCounter;
        }

        //===============================================================================
        //===============================================================================
        public static TEventCounter[] GetEventCounter( string strEventCounterName )
        {
            return GetMeters<TEventCounter>( strEventCounterName );
        }
        //===============================================================================
        //===============================================================================
        public static TEventCounter GetRemoteEventCounter( string strCounterName, Guid guidApp )
        {
            return (TEventCounter)RemotingServices.Connect(
                                                    typeof( TEventCounter ),
                                                    String.Format( "ipc://{0}/{1}", guidApp.ToString(), strCounterName ) );
        }

        //===============================================================================
        //===============================================================================
        public static TLevelmeter CreateLevelmeter( string strLevelmeterName, string strDescription, bool fKeepMeanValue )
        {
            // fKeepMeanValue is forwarded to the level meter as given.
            TLevelmeter oLevelmeter = new TLevelmeter( strLevelmeterName, strDescription, fKeepMeanValue );
            m_oMySelf.AddMeter( oLevelmeter );
            return oLevelmeter;
        }

        //===============================================================================
        //===============================================================================
        public static TLevelmeter[] GetLevelmeter( string strLevelmeterName )
        {
            return GetMeters<TLevelmeter>( strLevelmeterName );
        }
        //===============================================================================
        //===============================================================================
        public static TLevelmeter GetRemoteLevelmeter( string strMeterName, Guid guidApp )
        {
            return (TLevelmeter)RemotingServices.Connect(
                           typeof( TLevelmeter ),
                           String.Format( "ipc://{0}/{1}", guidApp.ToString(), strMeterName ) );
        }

        //===============================================================================
        //===============================================================================
        private void AddMeter( TPerfMeter oMeter )
        {
            // The singleton doubles as the lock for the map, shared by every method that reads or
            // writes it.
            lock ( m_oMySelf )
            {
                // Every key always maps to a non-empty list: a key is created together with its
                // first meter and removed when its last meter goes.
                if ( m_mapPerfMeters.ContainsKey( oMeter.Name ) )
                {
                    List<TPerfMeter> listMeters = m_mapPerfMeters[ oMeter.Name ] as List<TPerfMeter>;

                    listMeters.Add( oMeter );
                }
                else
                {
                    List<TPerfMeter> listMeters = new List<TPerfMeter>();
                    listMeters.Add( oMeter );

                    m_mapPerfMeters.Add( oMeter.Name, listMeters );

                    if ( ServerRemotingEnabled )
                    {
                        // Only the first meter under a name is published, with the name as its
                        // object URI; later meters with that name are visible locally only. Meters
                        // created before server remoting was enabled are never published.
                        RemotingServices.Marshal( oMeter, oMeter.Name );
                    }
                }
            }
        }
        //===============================================================================
        //===============================================================================
        private void RemoveMeter( TPerfMeter oMeter )
        {
            lock ( m_oMySelf )
            {
                if ( ServerRemotingEnabled )
                {
                    RemotingServices.Disconnect( oMeter );
                }

                // Remove takes this meter out of its name's list. When it was the last one, the
                // name disappears and GetMeter returns null for it.
                if ( m_mapPerfMeters.ContainsKey( oMeter.Name ) )
                {
                    List<TPerfMeter> listMeters = m_mapPerfMeters[ oMeter.Name ] as List<TPerfMeter>;

                    listMeters.Remove( oMeter );

                    if ( listMeters.Count == 0 )
                    {
                        m_mapPerfMeters.Remove( oMeter.Name );
                    }
                }
            }
        }

        //===============================================================================
        //===============================================================================
        private TPerfMeter[] GetMeter( string strMeterName )
        {
            // Returns a fresh array copied under the lock, so callers can walk it while meters are
            // added or removed. An unknown name gives null rather than an empty array.
            lock ( m_oMySelf )
            {
                if ( m_mapPerfMeters.ContainsKey( strMeterName ) )
                {
                    List<TPerfMeter> listMeters = m_mapPerfMeters[ strMeterName ] as List<TPerfMeter>;

                    if ( listMeters.Count > 0 )
                    {
                        TPerfMeter[] arrayMeters = new TPerfMeter[ listMeters.Count ];
                        int nIndex = 0;
                        foreach ( TPerfMeter oMeter in listMeters )
                        {
                            arrayMeters[ nIndex++ ] = oMeter;
                        }
                        return arrayMeters;
                    }
                    return null;
                }
                return null;
            }
        }

        //===============================================================================
        //===============================================================================
        static public bool ServerRemotingEnabled
        {
            get
            {
                return s_bServerRemotingEnabled;
            }
            set
            {
                // The channel is touched only on a real change, so setting the same value twice
                // does not register a second channel.
                if ( value != s_bServerRemotingEnabled )
                {
                    s_bServerRemotingEnabled = value;
                    if ( s_bServerRemotingEnabled )
                    {
                        // AppGuid is read here, at enabling time, so changing it afterwards does
                        // not rename the channel. An empty GUID registers a client-only channel
                        // that no other process can reach.
                        RegisterRemotingChannel( AppGuid );
                    }
                    else
                    {
                        UnregisterRemotingChannel();
                    }
                }
            }
        }
        //===============================================================================
        //===============================================================================
        static public bool ClientRemotingEnabled
        {
            get
            {
                return s_bClientRemotingEnabled;
            }
            set
            {
                if ( value != s_bClientRemotingEnabled )
                {
                    s_bClientRemotingEnabled = value;
                    if ( s_bClientRemotingEnabled )
                    {
                        // Passing Guid.Empty selects the parameterless channel, which only opens
                        // outgoing connections for the GetRemote methods.
                        RegisterRemotingChannel( Guid.Empty );
                    }
                    else
                    {
                        UnregisterRemotingChannel();
                    }
                }
            }
        }
        //===============================================================================
        //===============================================================================
        static public Guid AppGuid
        {
            get
            {
                return s_guidApp;
            }
            set
            {
                s_guidApp = value;
            }
        }

        //===============================================================================
        //===============================================================================
        static private void RegisterRemotingChannel( Guid guidApp )
        {
            bool fServer = s_bServerRemotingEnabled && s_oRemotingChannel == null;
            Hashtable oProperties = new Hashtable();
            oProperties[ "name" ] = fServer ? "ipcServer" : "ipcClient";
            if ( guidApp != Guid.Empty )
            {
                oProperties[ "portName" ] = guidApp.ToString();
            }
            IChannel oChannel = new IpcChannel( oProperties, null, null );

            // The true argument turns on security for the registered channel.
            ChannelServices.RegisterChannel( oChannel, true );
            if ( fServer )
            {
                s_oRemotingChannel = oChannel;
            }
            else
            {
                s_oClientRemotingChannel = oChannel;
            }
        }

        //===============================================================================
        //===============================================================================
        static private void UnregisterRemotingChannel()
        {
            // The field is cleared before unregistering, so even if UnregisterChannel throws, no
            // stale channel stays referenced.
            IChannel oChannel;
            if ( !s_bServerRemotingEnabled && s_oRemotingChannel != null )
            {
                oChannel = s_oRemotingChannel;
                s_oRemotingChannel = null;
            }
            else
            {
                oChannel = s_oClientRemotingChannel;
                s_oClientRemotingChannel = null;
            }

            if ( oChannel != null )
            {
                ChannelServices.UnregisterChannel( oChannel );
            }
        }

        //===============================================================================
        //===============================================================================
        static public string DisplayAvailableObjects()
        {
            string strObjectsList = "Available performance objects:\r\n";
            lock ( m_oMySelf )
            {
                foreach ( List<TPerfMeter> listMeter in m_oMySelf.m_mapPerfMeters.Values )
                {
                    // Index 0 always exists because no key keeps an empty list. Each name is shown
                    // once with its first meter's description: a tab, the name, then the
                    // description in parentheses.
                    TPerfMeter oMeter = listMeter[ 0 ];
                    strObjectsList = strObjectsList + "\t" + oMeter.Name + " (" + oMeter.Description + ")\r\n";
                }
            }
            return strObjectsList;
        }

        //===============================================================================
        //===============================================================================
        static public void ProcessPerfCommand( string p, string strName, string strEnable, out string out_szMsg, out bool out_fCommandExecuted )
        {
            // out_szMsg is set to empty on every path; only out_fCommandExecuted reports the
            // outcome.
            out_szMsg = "";
            if ( p.Equals( "print" ) )
            {
                List<TPerfMeter> listMeters = null;
                int nPeriodSecs = -1;

                // strEnable selects the action. A positive number of seconds starts periodic
                // logging, 0 stops it, and a negative number or any text that is not an integer
                // prints once now.
                if ( !int.TryParse( strEnable, out nPeriodSecs ) )
                {
                    nPeriodSecs = -1;
                }

                // Only the lookup runs under the lock; Log and the timer changes run after it is
                // released.
                lock ( m_oMySelf )
                {
                    if ( m_oMySelf.m_mapPerfMeters.ContainsKey( strName ) )
                    {
                        listMeters = new List<TPerfMeter>( m_oMySelf.m_mapPerfMeters[ strName ] as List<TPerfMeter> );
                    }
                }
                if ( ( listMeters != null ) && ( listMeters.Count > 0 ) )
                {
                    out_fCommandExecuted = true;

                    // Example: "print", name, "10" restarts every meter under that name with an
                    // immediate Log and then one every 10 seconds.
                    if ( nPeriodSecs > 0 )
                    {
                        foreach ( TPerfMeter oifm in listMeters )
                        {
                            oifm.StartLogging( nPeriodSecs );
                        }
                    }
                    else if ( nPeriodSecs == 0 )
                    {
                        foreach ( TPerfMeter oifm in listMeters )
                        {
                            oifm.StopLogging();
                        }
                    }
                    else
                    {
                        foreach ( TPerfMeter oifm in listMeters )
                        {
                            // Here Log runs on the caller's thread, alongside any timer-driven
                            // Log, which is why the meters lock their own state.
                            oifm.Log();
                        }
                    }
                }
                else
                {
                    // False means an unknown command, an unknown name, or a name with no meters
                    // left.
                    out_fCommandExecuted = false;
                }
            }
            else
            {
                out_fCommandExecuted = false;
            }
        }
        //===============================================================================
        //===============================================================================
        static public void ReleasePerfCounter( TPerfMeter perfMeter )
        {
            // Removes the meter from the registry only; its timer keeps running until the caller
            // disposes it.
            m_oMySelf.RemoveMeter( perfMeter );
        }

        static private bool s_bServerRemotingEnabled = false;
        static private bool s_bClientRemotingEnabled = false;
        static private Guid s_guidApp = Guid.Empty;
        static private IChannel s_oRemotingChannel = null;
        static private IChannel s_oClientRemotingChannel = null;

        /// <summary>
        /// Created by the static initializer before any static method runs, so every factory and
        /// lookup goes through this one instance.
        /// </summary>
        static private TPerfMonitor m_oMySelf = new TPerfMonitor();

        /// <summary>
        /// Non-generic table from meter name to List&lt;TPerfMeter&gt;; values are cast back with
        /// as on every read.
        /// </summary>
        private Hashtable m_mapPerfMeters = new Hashtable();
    }
}
