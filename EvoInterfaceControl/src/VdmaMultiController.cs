using System.Linq;

namespace EvoInterfaceControl
{
    /// <summary>
    /// The VDMAs that together carry one camera's frames (pixels, chroma, metadata): started,
    /// checked and stopped as one. Starting also sets up the splitter that feeds them.
    /// </summary>
    internal class VdmaMultiController : IVdmaVerifier
    {
        private readonly VdmaController[] m_controllers;
        private readonly VdmaController.ImageSize m_imageSize;

        public VdmaMultiController(IFpgaMemoryAccess fpgaMemoryAccess, FpgaVdmaConfig[] configs, VdmaController.ImageSize imageSize)
        {
            m_controllers = configs.Select(c => new VdmaController(fpgaMemoryAccess, c)).ToArray();
            m_imageSize = imageSize;
        }

        public void InitStart(SplitterFpgaController splitterController)
        {
            foreach (var controller in m_controllers)
            {
                controller.InitStart();
            }
            splitterController?.Init(m_imageSize, this);
        }

        public void ProtectAgainstDmaControl()
        {
            foreach (var controller in m_controllers)
            {
                controller.Stop();
            }
        }

        public uint[] GetStatus()
        {
            return m_controllers.Select(c => c.GetStatus()).ToArray();
        }

        /// <summary>Running when every VDMA runs; status is the first failing VDMA's status register.</summary>
        public bool IsRunning(out uint status)
        {
            status = 0;
            foreach (var controller in m_controllers)
            {
                if (!controller.IsRunning(out status))
                {
                    return false;
                }
            }
            return true;
        }

        public bool IsBusy()
        {
            return m_controllers.All(c => c.IsBusy());
        }

        public void UpdatePointersAndResetErrors()
        {
            foreach (var controller in m_controllers)
            {
                controller.UpdatePointersAndResetErrors();
            }
        }
    }
}
