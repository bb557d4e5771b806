using System;
using System.Diagnostics;

namespace EvoInterfaceControl.ContextControl
{
    /// <summary>
    /// Contrary to its temporary controllers, cannot change resolution.
    /// <para>
    /// Changing bypass state of color OR gradient pipelines using the provided commands during
    /// vsync for any pcie link will cause frame tear, and vdma can return unknown values of
    /// bypass state, or even change controlling vdma to DDR immediately, because only one vdma can
    /// control at a time, and it is given to the first one that starts. Bypass_color_pipeline needs
    /// a vsync to happen after it is called for the change to take place. If bypass_color_pipeline
    /// is called during a vsync phase, because the fpga interface we have only is a set/clear of
    /// one register (not a set and clear), we can silence a bypass request and never have the bypass
    /// state actioned, we can also not know when it will be actioned.
    /// </para>
    /// </summary>
    internal class ContextPipelineBypassFpgaController : SplitterFpgaController
    {
        public bool IsBypassed
        {
            get { return m_isBypassed; }
        }

        /// <summary>
        /// The lock can make the request call-er block for a maximum of around 30 milliseconds from
        /// being called (random based on bus activity), because we check after a frame if it did not
        /// happen because of an ongoing vsync. Without this lock, we cannot make sure that the
        /// last request is not a request silenced by an interrupted change of bypass color with a
        /// wrong values. We could actually have shockingly incorrect integration state because of
        /// this. There is no subsequent bypass call to correct the problem, as an external process
        /// just asks once.
        /// Also, using a splitter changes phase of appearance from the fpga pov, so a call to set a resolution
        /// can cause a memory array access failure without this lock.
        /// </summary>
        private readonly object m_syncLock = new object();

        private bool m_isBypassed = true; // it starts like that in vhdl, and then gets forcibly set as bypassed.

        public ContextPipelineBypassFpgaController(FpgaMemoryZoneAccess fpgaMemoryAccess)
            : base(fpgaMemoryAccess)
        {
        }

        public void Bypass_Color_Pipeline_synced(bool bypass)
        {
            Bypass_Color_Pipeline_synced(bypass, false, null);
        }

        protected override void InitBypassIfNeeded(IVdmaVerifier verifier)
        {
            m_isBypassed = false;
            Bypass_Color_Pipeline(true, verifier);
        }

        /// <summary>
        /// Default value safe with no verification at all.
        /// </summary>
        /// <param name="bypass"></param>
        /// <param name="block"></param>
        private void Bypass_Color_Pipeline_synced(bool bypass, bool block, IVdmaVerifier verifier)
        {
            lock (m_syncLock)
            {
                if (m_isBypassed == bypass)
                {
                    // No need to do anything, we are fine.
                    return;
                }

                uint bypassMask = bypass ? (1u << 7) : 0u;
                WriteControlRegister(bypassMask | (1u << 5)); // bypass value + fcw
                WriteControlRegister(bypassMask); // bypass value
                m_isBypassed = bypass;

                if (block)
                {
                    if (verifier == null)
                    {
                        throw new Exception("verifier is needed to do blocking call.");
                    }
                    if (verifier.IsBusy())
                    {
                        Stopwatch sw = new Stopwatch();
                        sw.Start();
                        var elapsed = sw.Elapsed;

                        while (elapsed.TotalMilliseconds < 66.0) // Give up after a frame.
                        {
                            uint statusRegister = ReadStatusRegister();

                            if (((statusRegister & SPLITTER_STATUS_BYP) == SPLITTER_STATUS_BYP) == bypass)
                            {
                                break; // Did it, yay.
                            }

                            elapsed = sw.Elapsed;
                        }

                        if (elapsed.TotalMilliseconds > 66.0)
                        {
                            Log.LogDebug("Synced Color Pipeline bypass didn't change in frame time. Forcing change");
                        }

                        sw.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Will trigger half-frame changes, also waits using busy loops.
        /// </summary>
        /// <param name="bypass"></param>
        private void Bypass_Color_Pipeline(bool bypass, IVdmaVerifier verifier)
        {
            lock (m_syncLock)
            {
                if (verifier == null)
                {
                    throw new Exception("verifier is needed to do blocking call.");
                }
                if (verifier.IsBusy())
                {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    var elapsed = sw.Elapsed;
                    while (elapsed.TotalMilliseconds < 30.0) // roughly match a frame rate
                    {
                        uint statusRegister = ReadStatusRegister();
                        if ((statusRegister & 0b1) == 0b1)
                        {
                            break; // Start vsync
                        }
                        elapsed = sw.Elapsed;
                    }
                    while (elapsed.TotalMilliseconds < 60.0) // Give up after a frame.
                    {
                        uint statusRegister = ReadStatusRegister();
                        if ((statusRegister & 0b1) == 0b0)
                        {
                            break; // Done vsync.
                        }
                        elapsed = sw.Elapsed;
                    }
                    elapsed = sw.Elapsed;
                    var now = sw.Elapsed;
                    while (now.TotalMilliseconds - elapsed.TotalMilliseconds <= 1.0)
                    {
                        now = sw.Elapsed;
                        // Just wait a ms.
                    }
                    sw.Stop();
                }

                if ((ReadStatusRegister() & 0b1) == 0b1) // detect bad change possible
                {
                    Log.LogDebug("Possible image tear");
                }

                uint bypassMask = bypass ? (1u << 7) : 0u;
                WriteControlRegister(bypassMask | (1u << 4));
                WriteControlRegister(bypassMask);
                m_isBypassed = bypass;

                if ((ReadStatusRegister() & 0b1) == 0b1) // detect bad change possible
                {
                    Log.LogDebug("Possible image tear");
                }
            }
        }
    }
}
