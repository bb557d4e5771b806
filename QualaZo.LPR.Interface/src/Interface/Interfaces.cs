/*
 * Declares shared names and small contracts: the engine library file name, lifecycle states of a
 * queued request, camera orientation, reasons an object is relinquished, and hooks for key
 * processing, license checks, post-processing and vehicle detector creation.
 */
using System;
using System.Runtime.InteropServices;
using QualaZo.LPR.Interface.ReadStrategy;
using QualaZo.LPR.Interface.ReadStrategy.SpeedEstimation;
using QualaZo.LPR.VehicleDetection;

namespace QualaZo.LPR.Interface
{
    [Guid("02889A23-20E7-4a51-8E5F-EC61EFEF634D")]
    public static class Names
    {
        public const string Dll = @"QualaZo.LPR.dll";
    }

    public enum ProcessResultState
    {
        Created,
        WaitingInQueue,
        CancelledInQueue,
        InProcess,
        MissingInAction,
        ProcessingCompleted,
    }

    [System.Reflection.Obfuscation(Exclude = true)]
    public enum CameraOrientation
    {
        Unknown,
        LeftOriented,
        Straight,
        RightOriented,
    }

    public enum RelinquishReason
    {
        FrameDropped,
        FrameAnalyticsNotCompleted,
        EndOfProcessing
    }

    public interface IKeyProcessor
    {
        string ProcessKey(string keyString);
    }

    /// <summary>
    /// Internal, so only this assembly can use it.
    /// </summary>
    internal interface ILicenseChecker
    {
        bool IsValid();
    }

    public interface IPostProcessor
    {
        void ProcessLprResult(ILprResult lprResult);
    }

    public interface IVehicleDetectorFactory
    {
        IVehicleDetector CreateVehicleDetector();
    }
}
