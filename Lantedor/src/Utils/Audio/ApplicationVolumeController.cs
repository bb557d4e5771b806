/*
 * Reads and sets either the default playback endpoint's master volume and mute or this process's
 * own session volume and mute, as percentages, and raises change events. With Core Audio
 * available, construction gets the default render device for the multimedia role and hooks its
 * endpoint volume and session notifications. It then finds the session whose process ID is ours
 * and, when AffectChildProcesses is set, mirrors writes onto child processes' sessions. While no
 * device is held, getters and setters go through waveOutGetVolume and waveOutSetVolume instead.
 * Session loss and default-device changes are handled by work posted to the constructing thread's
 * dispatcher, which drops the device and later re-acquires the new default.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Threading;
using CoreAudioApi;
using CoreAudioApi.Interfaces;
using Lantedor.Interop.PInvoke;

namespace Lantedor.Utils.Audio
{
    /// <summary>
    /// Registers itself as the callback for endpoint, session-manager and session notifications, so
    /// one instance receives all of them and has to be disposed to unregister.
    /// </summary>
    public sealed class ApplicationVolumeController : IAudioSessionEvents, IAudioSessionNotification, IMMNotificationClient, IDisposable
    {
        #region Delegates ------------------

        /// <summary>
        /// DeviceChanged fires only after a new default endpoint has been re-acquired. The Master
        /// events come from endpoint notifications. Muted and VolumeChanged come from this
        /// process's session notifications or from the waveOut path.
        /// </summary>
        public event EventHandler DeviceChanged;

        public event EventHandler MasterMuted;

        public event EventHandler Muted;

        public event EventHandler MasterVolumeChanged;

        public event EventHandler VolumeChanged;

        #endregion

        #region Fields ---------------------

        private MMDeviceEnumerator m_deviceEnumerator;

        private MMDevice m_audioDevice;

        private AudioSessionManager m_sessionManager;

        private AudioSessionControl m_processSession;

        /// <summary>
        /// Last values seen from notifications, so an event fires only when a value really changed.
        /// They start at 0 and false, so a first notification carrying those values raises nothing.
        /// </summary>
        private float m_latestMasterVolume;

        private bool m_latestMasterMute;

        private float m_latestVolume;

        private bool m_latestMute;

        /// <summary>
        /// Notification callbacks that change device or session fields post their work here, so the
        /// constructing thread must run a dispatcher loop for that work to happen.
        /// </summary>
        private readonly Dispatcher m_dispatcher;

        /// <summary>
        /// Percentage bounds applied only by SetVolume, so getters can still report values outside
        /// them. If Minimum exceeds Maximum, Maximum wins: with 80 and 20, a request of 50 becomes
        /// 80 and then 20.
        /// </summary>
        public uint Minimum;

        public uint Maximum = 100U;

        /// <summary>
        /// Shared by all instances and filled on the first read of IsHookEnable.
        /// </summary>
        private static bool? s_isHookEnable;

        #endregion

        #region Constructors ---------------

        public ApplicationVolumeController()
            : this(false)
        {
        }

        public ApplicationVolumeController(bool affectChildProcesses)
        {
            // Set before Initialize, because the callbacks registered there post their work to
            // this dispatcher.
            m_dispatcher = Dispatcher.CurrentDispatcher;
            AffectChildProcesses = affectChildProcesses;
            Initialize();
        }

        #endregion

        #region Public properties ----------

        public bool AffectChildProcesses { get; private set; }

        public bool IsMasterMuted
        {
            get
            {
                return GetMuted(true);
            }
            set
            {
                SetMuted(value, true);
            }
        }

        public bool IsMuted
        {
            get
            {
                return GetMuted(false);
            }
            set
            {
                SetMuted(value, false);
            }
        }

        /// <summary>
        /// False when Core Audio is unsupported, when no default device could be obtained, or after
        /// the session disconnected and before a new default was found; in all these states every
        /// getter and setter uses waveOut.
        /// </summary>
        public bool IsUsingCoreAudioApi
        {
            get
            {
                return m_audioDevice != null;
            }
        }

        public uint MasterVolume
        {
            get
            {
                return GetVolume(true);
            }
            set
            {
                SetVolume(value, true);
            }
        }

        public uint Volume
        {
            get
            {
                return GetVolume(false);
            }
            set
            {
                SetVolume(value, false);
            }
        }

        #endregion

        #region Public methods -------------

        /// <summary>
        /// Copies this process's session volume and mute onto the sessions of child processes; our
        /// own ID is left out because it is the source. With AffectChildProcesses false the ID list
        /// is empty and nothing is written. Each session has its own try, so one failing session
        /// does not stop the rest.
        /// </summary>
        public void SynchronizeChildProcesses(MMDevice audioDevice)
        {
            if (audioDevice != null && m_processSession != null && m_sessionManager != null)
            {
                float volume = m_processSession.SimpleAudioVolume.MasterVolume;
                bool mute = m_processSession.SimpleAudioVolume.Mute;

                List<int> processIds = GetAffectedProcesses(false);
                int count = m_sessionManager.Sessions.Count;

                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        AudioSessionControl session = m_sessionManager.Sessions[i];

                        if (processIds.Contains((int)session.ProcessID))
                        {
                            session.SimpleAudioVolume.MasterVolume = volume;
                            session.SimpleAudioVolume.Mute = mute;
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        #endregion

        #region Private methods ------------

        /// <summary>
        /// When Core Audio is unsupported nothing is set up and every member uses waveOut. The
        /// endpoint callback is registered before the device lookup, so if no default device is
        /// found now, OnDefaultDeviceChanged can still pick one up later.
        /// </summary>
        private void Initialize()
        {
            if (MMDevice.IsSupported)
            {
                m_deviceEnumerator = new MMDeviceEnumerator();
                m_deviceEnumerator.RegisterEndpointNotificationCallback(this);
                m_audioDevice = GetDefaultAudioEndpoint();
                HookAudioDevice(m_audioDevice);
            }
        }

        /// <summary>
        /// Returns null instead of throwing when no render device for the multimedia role can be
        /// obtained.
        /// </summary>
        private MMDevice GetDefaultAudioEndpoint()
        {
            MMDevice audioDevice = null;

            try
            {
                audioDevice = m_deviceEnumerator.GetDefaultAudioEndpoint(EDataFlow.eRender, ERole.eMultimedia);
            }
            catch
            {
            }

            return audioDevice;
        }

        /// <summary>
        /// Refreshes the session list and returns the first session whose process ID matches ours.
        /// It returns null when none matches or enumeration fails; sessions that throw while being
        /// read are skipped.
        /// </summary>
        private AudioSessionControl GetProcessSession(MMDevice audioDevice)
        {
            if (audioDevice != null && m_sessionManager != null)
            {
                try
                {
                    m_sessionManager.Update();
                    int processId = Process.GetCurrentProcess().Id;
                    int count = m_sessionManager.Sessions.Count;

                    for (int i = 0; i < count; i++)
                    {
                        try
                        {
                            AudioSessionControl session = m_sessionManager.Sessions[i];

                            if ((int)session.ProcessID == processId)
                            {
                                return session;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Puts our own ID first when asked, then the IDs from ProcessHelper.GetChildren, but only
        /// when AffectChildProcesses is set.
        /// </summary>
        private List<int> GetAffectedProcesses(bool includeOurself)
        {
            List<int> processIds = new List<int>();
            Process currentProcess = Process.GetCurrentProcess();

            if (includeOurself)
            {
                processIds.Add(currentProcess.Id);
            }

            if (AffectChildProcesses)
            {
                List<int> childProcesses = ProcessHelper.GetChildren(currentProcess.Id);
                processIds.AddRange(childProcesses);
            }

            return processIds;
        }

        /// <summary>
        /// Returns a percentage rounded to the nearest integer, so a scalar of 0.456 gives 46. It
        /// returns 50 when a non-master read finds no process session, or when the device throws.
        /// </summary>
        private uint GetVolume(bool master)
        {
            uint volume = 50;

            if (m_audioDevice != null)
            {
                try
                {
                    if (master)
                    {
                        volume = (uint)Math.Round(m_audioDevice.AudioEndpointVolume.MasterVolumeLevelScalar * 100);
                    }
                    else
                    {
                        if (m_processSession != null)
                        {
                            volume = (uint)Math.Round(m_processSession.SimpleAudioVolume.MasterVolume * 100);
                        }
                    }
                }
                catch (ArgumentException)
                {
                    // Device was removed or disabled
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // Device was removed or disabled
                }
            }
            else
            {
                // The master flag plays no part here. Only the low word, the left channel of
                // waveOutGetVolume's packed value, is used: 32767 gives 32767*100/65535 ≈ 49.999,
                // which rounds to 50.
                uint value;
                WindowsAPI.waveOutGetVolume(IntPtr.Zero, out value);
                value &= 0xFFFF;
                volume = (uint)Math.Round(value * 100.0 / 0xFFFF);
            }

            return volume;
        }

        private void SetVolume(uint volume, bool master)
        {
            // With the default bounds 0 and 100, a request of 150 is written as a level of 1.0.
            volume = Math.Max(Minimum, volume);
            volume = Math.Min(Maximum, volume);

            if (m_audioDevice != null)
            {
                try
                {
                    // Core Audio writes raise no events here; VolumeChanged and
                    // MasterVolumeChanged arrive later through the notification callbacks.
                    float level = volume / 100.0f;

                    // Without a session manager, a process-level request falls back to the
                    // endpoint, so it changes the master level.
                    if (master || m_sessionManager == null)
                    {
                        m_audioDevice.AudioEndpointVolume.MasterVolumeLevelScalar = level;
                    }
                    else
                    {
                        // Includes our own process, so our session and any child sessions get the
                        // same level. A failure on one session ends the loop for the remaining
                        // ones.
                        List<int> processIds = GetAffectedProcesses(true);

                        try
                        {
                            int count = m_sessionManager.Sessions.Count;

                            for (int i = 0; i < count; i++)
                            {
                                AudioSessionControl session = m_sessionManager.Sessions[i];

                                if (processIds.Contains((int)session.ProcessID))
                                {
                                    session.SimpleAudioVolume.MasterVolume = level;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // Device was removed or disabled
                }
            }
            else
            {
                // Scales to 0..65535 with integer division and writes the same value to both
                // channels, left in the low word and right in the high word: 50 gives 32767,
                // packed as 0x7FFF7FFF. Only this path raises VolumeChanged directly.
                uint value = volume * 0xFFFF / 100;
                WindowsAPI.waveOutSetVolume(IntPtr.Zero, (value & 0xFFFF) | (value << 16));
                OnVolumeChanged();
            }
        }

        /// <summary>
        /// With no process session yet, even a non-master read reports the endpoint mute. On the
        /// waveOut path, muted just means the wave volume reads as 0.
        /// </summary>
        private bool GetMuted(bool master)
        {
            bool isMuted = false;

            if (m_audioDevice != null)
            {
                try
                {
                    if (master || m_processSession == null)
                    {
                        isMuted = m_audioDevice.AudioEndpointVolume.Mute;
                    }
                    else
                    {
                        isMuted = m_processSession.SimpleAudioVolume.Mute;
                    }
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // Device was removed or disabled
                }
            }
            else
            {
                isMuted = GetVolume(false) == 0;
            }

            return isMuted;
        }

        private void SetMuted(bool isMuted, bool master)
        {
            if (m_audioDevice != null)
            {
                try
                {
                    if (master || m_sessionManager == null)
                    {
                        m_audioDevice.AudioEndpointVolume.Mute = isMuted;
                    }
                    else
                    {
                        // Applies to our own and child sessions. Any exception, including one from
                        // a single session, ends the loop and is ignored by the outer catch.
                        List<int> processIds = GetAffectedProcesses(true);
                        int count = m_sessionManager.Sessions.Count;

                        for (int i = 0; i < count; i++)
                        {
                            AudioSessionControl session = m_sessionManager.Sessions[i];

                            if (processIds.Contains((int)session.ProcessID))
                            {
                                session.SimpleAudioVolume.Mute = isMuted;
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            else
            {
                // waveOut has no mute, so muting writes volume 0 and unmuting always writes 50,
                // not the level held before muting. SetVolume clamps, so with Minimum 10 a mute
                // writes 10. SetVolume raises VolumeChanged before Muted is raised here.
                if (isMuted)
                {
                    SetVolume(0, false);
                }
                else
                {
                    SetVolume(50, false);
                }

                OnMuted();
            }
        }

        /// <summary>
        /// Order matters: the session manager is stored before GetProcessSession, which needs it,
        /// and the old process session is unhooked before the field is replaced. If our session
        /// already exists, the children are brought in line with it. Otherwise
        /// CreateAudioSessionControl is called, and OnSessionCreated looks for the session again
        /// later.
        /// </summary>
        private void HookAudioDevice(MMDevice audioDevice)
        {
            if (audioDevice != null)
            {
                audioDevice.AudioEndpointVolume.OnVolumeNotification += OnMasterVolumeNotification;
                m_sessionManager = audioDevice.AudioSessionManager;

                if (m_sessionManager != null)
                {
                    m_sessionManager.RegisterSessionNotification(this);
                }

                UnhookAudioSession(m_processSession);

                m_processSession = GetProcessSession(audioDevice);

                HookAudioSession(m_processSession);

                if (m_processSession != null)
                {
                    SynchronizeChildProcesses(audioDevice);
                }
                else
                {
                    if (m_sessionManager != null)
                    {
                        m_sessionManager.CreateAudioSessionControl();
                    }
                }
            }
        }

        /// <summary>
        /// Detaches only the endpoint and session-manager notifications. m_processSession stays
        /// assigned and is unhooked by Dispose or by the next HookAudioDevice.
        /// </summary>
        private void UnhookAudioDevice(MMDevice audioDevice)
        {
            if (audioDevice != null)
            {
                audioDevice.AudioEndpointVolume.OnVolumeNotification -= OnMasterVolumeNotification;

                if (m_sessionManager != null)
                {
                    m_sessionManager.UnregisterSessionNotification(this);
                    m_sessionManager = null;
                }
            }
        }

        /// <summary>
        /// True on OS versions below 6.2 or in a 64-bit process. When false, per-session
        /// notifications are never registered, so OnSimpleVolumeChanged never runs and no
        /// session-driven Muted or VolumeChanged events are raised.
        /// </summary>
        public static bool IsHookEnable
        {
            get
            {
                if (s_isHookEnable == null)
                {
                    s_isHookEnable = Environment.OSVersion.Version < new Version(6, 2) || IntPtr.Size == 8;
                }

                return s_isHookEnable.Value;
            }
        }

        private void HookAudioSession(AudioSessionControl session)
        {
            if (session != null && IsHookEnable)
            {
                session.RegisterAudioSessionNotification(this);
            }
        }

        private void UnhookAudioSession(AudioSessionControl session)
        {
            if (session != null && IsHookEnable)
            {
                session.UnregisterAudioSessionNotification(this);
            }
        }

        private void OnDeviceChanged()
        {
            if (DeviceChanged != null)
            {
                DeviceChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Without a session manager, GetMuted and SetMuted both act on the endpoint mute, so our
        /// own mute is the master mute and Muted is raised as well.
        /// </summary>
        private void OnMasterMuted()
        {
            if (MasterMuted != null)
            {
                MasterMuted(this, EventArgs.Empty);
            }

            if (m_sessionManager == null)
            {
                OnMuted();
            }
        }

        private void OnMasterVolumeChanged()
        {
            if (MasterVolumeChanged != null)
            {
                MasterVolumeChanged(this, EventArgs.Empty);
            }
        }

        private void OnMuted()
        {
            if (Muted != null)
            {
                Muted(this, EventArgs.Empty);
            }
        }

        private void OnVolumeChanged()
        {
            if (VolumeChanged != null)
            {
                VolumeChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Runs on the thread that delivers the notification, not through m_dispatcher. Mute is
        /// compared before volume, so when both change MasterMuted fires first.
        /// </summary>
        private void OnMasterVolumeNotification(AudioVolumeNotificationData data)
        {
            if (m_latestMasterMute != data.Muted)
            {
                m_latestMasterMute = data.Muted;
                OnMasterMuted();
            }

            if (m_latestMasterVolume != data.MasterVolume)
            {
                m_latestMasterVolume = data.MasterVolume;
                OnMasterVolumeChanged();
            }
        }

        #endregion

        #region IAudioSessionEvents Members ------

        public int OnDisplayNameChanged(string newDisplayName, Guid eventContext)
        {
            return 0;
        }

        public int OnIconPathChanged(string newIconPath, Guid eventContext)
        {
            return 0;
        }

        /// <summary>
        /// Compares against the last values seen, so repeated notifications are dropped. After a
        /// real change it pushes the new level and mute onto child sessions. When session hooks are
        /// enabled, our own writes from SetVolume arrive here too, and this is how VolumeChanged
        /// gets raised in Core Audio mode.
        /// </summary>
        public int OnSimpleVolumeChanged(float newVolume, bool newMute, Guid eventContext)
        {
            bool update = false;

            if (newMute != m_latestMute)
            {
                m_latestMute = newMute;
                OnMuted();
                update = true;
            }

            if (newVolume != m_latestVolume)
            {
                m_latestVolume = newVolume;
                OnVolumeChanged();
                update = true;
            }

            if (update && AffectChildProcesses)
            {
                SynchronizeChildProcesses(m_audioDevice);
            }

            return 0;
        }

        public int OnChannelVolumeChanged(uint channelCount, IntPtr newChannelVolumeArray, uint changedChannel, Guid eventContext)
        {
            return 0;
        }

        public int OnGroupingParamChanged(Guid newGroupingParam, Guid eventContext)
        {
            return 0;
        }

        public int OnStateChanged(AudioSessionState newState)
        {
            return 0;
        }

        /// <summary>
        /// Deferred to the dispatcher. Dropping the device switches all getters and setters to
        /// waveOut and lets OnDefaultDeviceChanged re-acquire a device on the next default change.
        /// </summary>
        public int OnSessionDisconnected(AudioSessionDisconnectReason disconnectReason)
        {
            Action action = delegate
            {
                if (m_audioDevice != null)
                {
                    UnhookAudioDevice(m_audioDevice);
                    m_audioDevice = null;
                }
            };
            m_dispatcher.BeginInvoke(action);

            return 0;
        }

        #endregion

        #region IAudioSessionNotification Members ---------

        /// <summary>
        /// Runs on the dispatcher and fills m_processSession only when none is known yet, which
        /// covers a session HookAudioDevice could not find. A failing lookup is swallowed and
        /// leaves the field null for the next attempt.
        /// </summary>
        public int OnSessionCreated(CoreAudioApi.Interfaces.IAudioSessionControl2 newSession)
        {
            Action action = delegate
            {
                try
                {
                    if (m_audioDevice != null && m_sessionManager != null)
                    {
                        m_sessionManager.Update();

                        if (m_processSession == null)
                        {
                            m_processSession = GetProcessSession(m_audioDevice);
                            HookAudioSession(m_processSession);
                            SynchronizeChildProcesses(m_audioDevice);
                        }
                    }
                }
                catch
                {
                }
            };
            m_dispatcher.BeginInvoke(action);

            return 0;
        }

        #endregion

        #region IMMNotificationClient Members -------

        public int OnDeviceStateChanged(string deviceId, int newState)
        {
            return 0;
        }

        public int OnDeviceAdded(string pwstrDeviceId)
        {
            return 0;
        }

        public int OnDeviceRemoved(string deviceId)
        {
            return 0;
        }

        /// <summary>
        /// Ignored while a device is held, so a new default is only taken up after the session
        /// disconnected or when no device was found at start.
        /// </summary>
        public int OnDefaultDeviceChanged(EDataFlow flow, ERole role, string defaultDeviceId)
        {
            if (m_audioDevice == null)
            {
                // If default device was unplugged, CoreAudioAPI will send an event saying default audio endpoint is changed
                // but id is null. This condition makes sure that it's not supposed to happen.
                if (flow == EDataFlow.eRender && role == ERole.eMultimedia)
                {
                    Action action = delegate
                    {
                        // Checked again inside the posted action because several notifications may
                        // queue before the first one runs. After re-acquisition, Muted and
                        // VolumeChanged are raised so listeners read the new device's values.
                        if (m_audioDevice == null)
                        {
                            m_audioDevice = GetDefaultAudioEndpoint();
                            HookAudioDevice(m_audioDevice);

                            OnDeviceChanged();
                            OnMuted();
                            OnVolumeChanged();
                        }
                    };
                    m_dispatcher.BeginInvoke(action);
                }
            }
            return 0;
        }

        public int OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
        {
            return 0;
        }

        #endregion

        #region IDispose Members ------

        /// <summary>
        /// The endpoint callback is unregistered first, so no further default-device work is
        /// posted. The process session is unhooked last because UnhookAudioDevice leaves it in
        /// place.
        /// </summary>
        public void Dispose()
        {
            if (m_deviceEnumerator != null)
            {
                m_deviceEnumerator.UnregisterEndpointNotificationCallback(this);
            }

            if (m_audioDevice != null)
            {
                UnhookAudioDevice(m_audioDevice);
                m_audioDevice = null;
            }

            if (m_processSession != null)
            {
                UnhookAudioSession(m_processSession);
                m_processSession = null;
            }
        }

        #endregion
    }
}
