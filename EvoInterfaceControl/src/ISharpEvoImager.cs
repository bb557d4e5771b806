/*
 * A disposable imager with Start, an asynchronous StopAsync, and an ISequencerAccess.
 */
using System;
using System.Threading.Tasks;
using Quanevik;

namespace EvoInterfaceControl
{
    public interface ISharpEvoImager : IDisposable
    {
        void Start();
        Task StopAsync();
        ISequencerAccess SequencerAccess { get; }
    }
}
