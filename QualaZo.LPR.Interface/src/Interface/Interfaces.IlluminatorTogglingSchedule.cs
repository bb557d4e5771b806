/*
 * Declares two bit-flag enums, one for found plate borders and lettering and one for Top, Right,
 * Bottom and Left, plus a Begin/End scheduler that takes a MultipleLprArguments set and returns an
 * IlluminatorTogglingLprResult.
 */
using System;
using System.Runtime.InteropServices;

namespace QualaZo.LPR.Interface
{
    /// <summary>
    /// Each value is a distinct power of two, so values combine with bitwise OR; for example,
    /// FoundLeftBorder | FoundRightBorder gives 5.
    /// </summary>
    [Flags]
    [Guid("016FB8A3-704A-4091-B28A-B609D24D478E")]
    public enum BorderType
    {
        FoundLeftBorder = 1,
        BinaryLeftBorder = 2,
        FoundRightBorder = 4,
        BinaryRightBorder = 8,
        FoundTopBorder = 16,
        LetteringLeft = 32,
        LetteringRight = 64,
        FoundTopLine = 128,
        FoundBottomLine = 256
    }

    [Flags]
    [Guid("0BEA8AF3-C9FC-47f8-9E99-82AB571BAF6B")]
    public enum FrameTouch
    {
        Top = 1,
        Right = 2,
        Bottom = 4,
        Left = 8
    }

    public interface IIlluminatorTogglingLprAsyncResult : IAsyncResult
    {
        IlluminatorTogglingLprResult IlluminatorTogglingLprResult { get; }
    }

    public interface IIlluminatorTogglingScheduler : ILprScheduler
    {
        IIlluminatorTogglingLprAsyncResult BeginLpr(MultipleLprArguments imageTrio, AsyncCallback asyncCallback, object state);
        IlluminatorTogglingLprResult EndLpr(IIlluminatorTogglingLprAsyncResult lprResult);
    }
}
