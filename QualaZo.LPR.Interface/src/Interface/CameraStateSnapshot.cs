/*
 * Pairs the LPR image and the context image taken for one camera so both can be released in one
 * call. Disposing disposes each member that is not null, and the text form is the LPR image's.
 */
using System;

namespace QualaZo.LPR.Interface
{
    /// <summary>
    /// Represents analytic arguments with <see cref="LprImageWithInfos"/> and <see cref="ContextImageWithInfos"/> for specific camera.
    /// </summary>
    public class CameraStateSnapshot : IDisposable
    {
        public LprImageWithInfos LprImageWithInfos { get; }

        public ContextImageWithInfos ContextImageWithInfos { get; }

        public CameraStateSnapshot(LprImageWithInfos lprImageWithInfos, ContextImageWithInfos contextImageWithInfos)
        {
            LprImageWithInfos = lprImageWithInfos;
            ContextImageWithInfos = contextImageWithInfos;
        }


        public void Dispose()
        {
            LprImageWithInfos?.Dispose();
            ContextImageWithInfos?.Dispose();
        }

        public override string ToString()
        {
            // Gives an empty string when there is no LPR image or its text is null.
            return LprImageWithInfos?.ToString() ?? string.Empty;
        }
    }
}
