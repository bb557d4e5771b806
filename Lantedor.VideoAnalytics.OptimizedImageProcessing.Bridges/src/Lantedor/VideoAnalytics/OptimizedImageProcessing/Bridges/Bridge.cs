/*
 * Wraps native image-processing objects in managed bridge classes. Each disposable bridge holds
 * one pointer to a native object. Where a constructor is declared, it allocates raw memory from
 * NativeHeap and runs the native constructor in place. Dispose tears the object down either by
 * calling its destructor and then NativeHeap.Delete with the same size, or by one native call that
 * both destroys and frees it. The pointer is then set to null, so a second Dispose does nothing.
 * Other bridges forward static switches and a static warp routine to native types, and PngDecoder
 * holds a Paeth predictor helper.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Windows.Forms;
using Lantedor.VideoAnalytics.OptimizedImageProcessing.MathematicalMorphology;
using Lantedor.VideoAnalytics.OptimizedImageProcessing.Filtering;
using Lantedor.VideoAnalytics.OptimizedImageProcessing.FocusEstimation;
using Lantedor.VideoAnalytics.OptimizedImageProcessing.BlobAnalysis;
using Lantedor.VideoAnalytics.OptimizedImageProcessing.BackgroundSubtraction;
using Lantedor.VideoAnalytics.OptimizedImageProcessing.PatternMatching;
using Lantedor.VideoAnalytics.OptimizedImageProcessing.SeededRegionGrowing;

namespace Lantedor.VideoAnalytics.OptimizedImageProcessing.Bridges
{
	public class TAffineWarpBridge
	{
		
	}

	public class OptimizedImageProcessingException : Exception
	{
		public OptimizedImageProcessingException(String message) : base(message)
		{
		}
	}

	public class TOptimizedImageExceptionBridge
	{

	}

	public class TCrasherBridge
	{
	
	}

	public class TArithmeticBridge
	{
	
	}

	public class TBackgroundSubtractionOperatorBridge
	{

	}

	/// <summary>
	/// Declares no constructor, so m_pBasicTransforms keeps its default null and Dispose skips the
	/// native release.
	/// </summary>
	public class TBasicTransformsBridge : IDisposable
	{
		/// <summary>
		/// Owning pointer to the native object. Null means there is nothing to release.
		/// </summary>
		unsafe private TBasicTransforms* m_pBasicTransforms;

		#region IDisposable Members

		/// <summary>
		/// Reads the field into a local and releases only when it is non-null. The destructor must
		/// run before NativeHeap.Delete, because it may still touch the object's memory. The size
		/// passed to Delete is sizeof of the same type used at allocation. Nulling the field
		/// afterwards makes repeated calls harmless.
		/// </summary>
		private void CallNativeDestructor()
		{
			unsafe 
			{
				TBasicTransforms* p_BasicTransforms = m_pBasicTransforms;

				if (p_BasicTransforms != null)
				{
					TBasicTransforms* tmp = p_BasicTransforms;
					// Call destructor
					tmp->Destruct();
					// Deallocate memory
					NativeHeap.Delete(tmp, (ulong) sizeof(TBasicTransforms));
					m_pBasicTransforms = null;
				}
			}
		}

		/// <summary>
		/// The disposing flag is not consulted, so the native release runs the same way whichever
		/// value is passed.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			CallNativeDestructor();
		}

		/// <summary>
		/// Releases the native object, then tells the garbage collector not to finalize this
		/// instance.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}

	public class TBinaryOperationsBridge
	{
	
	}

	/// <summary>
	/// Uses the same release pattern as TBasicTransformsBridge: destruct, then free
	/// sizeof(TFiniteGeodesicTransforms) bytes, then null the field.
	/// </summary>
	public class TFiniteGeodesicTransformsBridge : IDisposable
	{
		unsafe private TFiniteGeodesicTransforms* m_pFiniteGeodesicTransforms;

		#region IDisposable Members

		private void CallNativeDestructor()
		{
			unsafe 
			{
				TFiniteGeodesicTransforms* p_FiniteGeodesicTransforms = m_pFiniteGeodesicTransforms;

				if (p_FiniteGeodesicTransforms != null)
				{
					TFiniteGeodesicTransforms* tmp = p_FiniteGeodesicTransforms;
					// Call destructor
					tmp->Destruct();
					// Deallocate memory
					NativeHeap.Delete(tmp, (ulong) sizeof(TFiniteGeodesicTransforms));
					m_pFiniteGeodesicTransforms = null;
				}
			}
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			CallNativeDestructor();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}

	public class TBlobAnalysisBridge : IDisposable
	{
		unsafe private TBlobAnalysis* m_pBlobAnalysis;

		/// <summary>
		/// Allocates sizeof(TBlobAnalysis) bytes and constructs the native object in that block. If
		/// NativeHeap.New returns null, the field is left null and no constructor runs. The field
		/// receives the pointer returned by Construct, not the raw block.
		/// </summary>
		unsafe public TBlobAnalysisBridge()
		{
			TBlobAnalysis* _tp_this = (TBlobAnalysis*) NativeHeap.New((ulong) sizeof(TBlobAnalysis));
			try
			{
				// call native ctor
				m_pBlobAnalysis = _tp_this != null ? _tp_this->Construct() : null;
			}
			catch
			{
				// If the native constructor throws, the raw block is returned to the heap here so
				// it does not leak. The field stays null, so Dispose will not try to free the
				// block a second time.
				NativeHeap.Delete(_tp_this, (ulong) sizeof(TBlobAnalysis));
				// A bare throw rethrows the original exception with its stack trace intact.
				throw;
			}
		}
		#region IDisposable Members

		/// <summary>
		/// Pairs with the constructor. It runs the destructor and then frees the same byte count
		/// that New reserved.
		/// </summary>
		private void CallNativeDestructor()
		{
			unsafe 
			{
				TBlobAnalysis* p_BlobAnalysis = m_pBlobAnalysis;

				if (p_BlobAnalysis != null)
				{
					TBlobAnalysis* tmp = p_BlobAnalysis;
					// Call destructor
					tmp->Destruct();
					// Deallocate memory
					NativeHeap.Delete(tmp, (ulong) sizeof(TBlobAnalysis));
					m_pBlobAnalysis = null;
				}
			}
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			CallNativeDestructor();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion

	}

	public class TContrastEnhancementBridge
	{
	
	}

	public class TDataLoaderBridge
	{
	
	}
}

class PngDecoder
{
	static int ChunkTypeIhdr = 1229472850;
	static int ChunkTypeIend = 1229278788;
	static int ChunkTypeIdat = 1229209940;
	static int ChunkTypePlte = 1347179589;
	unsafe byte *m_pngDataMovingPtr;
	int m_remainingLength;
	/// <summary>
	/// Chooses whichever of a, b or c lies closest to the estimate a + b - c. Ties go first to a,
	/// then to b. Example: a=10, b=20, c=15 gives an estimate of 15 and distances 5, 5 and 0. The a
	/// test fails because 5 &gt; 0, and the b test fails because 5 &gt; 0, so c=15 is returned.
	/// </summary>
	static int PaethPredictor(int a, int b, int c)
	{
		// Evaluated as (a - c) + b, which gives the same value as a + b - c.
		int resultAsInt32 = (a - c) + b;
		int resultRelativeToA = Math.Abs(resultAsInt32 - a);
		int resultRelativeToB = Math.Abs(resultAsInt32 - b);
		int resultRelativeToC = Math.Abs(resultAsInt32 - c);
		// Using <= on both comparisons means a wins any tie, which fixes the order of preference.
		if ((resultRelativeToA <= resultRelativeToB) && (resultRelativeToA <= resultRelativeToC))
		{
			return a;
		}
		// Reached only when a lost, so b wins if it is no farther than c.
		return ((resultRelativeToB <= resultRelativeToC) ? b : c);
	}
}

class JpegDecoder
{
}

namespace Lantedor.VideoAnalytics.OptimizedImageProcessing.Bridges
{
	/// <summary>
	/// Declares no constructor, so the field stays null unless it is assigned elsewhere in this
	/// class.
	/// </summary>
	public class TDecaySimpleGradientBridge : IDisposable
	{
		unsafe private TDecaySimpleGradient* m_pDecaySimpleGradient;

		#region IDisposable Members

		private void CallNativeDestructor()
		{
			unsafe 
			{
				TDecaySimpleGradient* p_DecaySimpleGradient = m_pDecaySimpleGradient;

				// Destruction and freeing happen in the single native call below, so no
				// NativeHeap.Delete follows. The pointer is cleared afterwards so a later Dispose
				// skips it.
				if (p_DecaySimpleGradient != null)
				{
					// Call destructor and deallocate memory
					p_DecaySimpleGradient->ScalarDeletingDestructor(1u);
					m_pDecaySimpleGradient = null;
				}
			}
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			CallNativeDestructor();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}

	public class TFocusEstimatorBridge : IDisposable
	{
		unsafe private TFocusEstimator* m_pFocusEstimator;

		/// <summary>
		/// Uses the same allocate-then-construct sequence as TBlobAnalysisBridge. If construction
		/// throws, the raw block is freed before the exception propagates.
		/// </summary>
		unsafe public TFocusEstimatorBridge()
		{
			TFocusEstimator* _tp_this = (TFocusEstimator*) NativeHeap.New((ulong) sizeof(TFocusEstimator));
			try
			{
				// call native ctor
				m_pFocusEstimator = _tp_this != null ? _tp_this->Construct() : null;
			}
			catch
			{
				NativeHeap.Delete(_tp_this, (ulong) sizeof(TFocusEstimator));
				throw;
			}
		}
		#region IDisposable Members

		/// <summary>
		/// Runs the destructor first, then frees sizeof(TFocusEstimator) bytes, then nulls the
		/// field.
		/// </summary>
		private void CallNativeDestructor()
		{
			unsafe 
			{
				TFocusEstimator* p_FocusEstimator = m_pFocusEstimator;

				if (p_FocusEstimator != null)
				{
					TFocusEstimator* tmp = p_FocusEstimator;
					// Call destructor
					tmp->Destruct();
					// Deallocate memory
					NativeHeap.Delete(tmp, (ulong) sizeof(TFocusEstimator));
					m_pFocusEstimator = null;
				}
			}
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			CallNativeDestructor();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion

	}

	/// <summary>
	/// Releases its object through the single destroy-and-free native call, like
	/// TDecaySimpleGradientBridge.
	/// </summary>
	public class THalfDecaySimpleGradient3Bridge : IDisposable
	{
		unsafe private THalfDecaySimpleGradient3* m_pHalfDecaySimpleGradient3;

		#region IDisposable Members

		private void CallNativeDestructor()
		{
			unsafe 
			{
				THalfDecaySimpleGradient3* p_HalfDecaySimpleGradient3 = m_pHalfDecaySimpleGradient3;

				if (p_HalfDecaySimpleGradient3 != null)
				{
					// Call destructor and deallocate memory
					p_HalfDecaySimpleGradient3->ScalarDeletingDestructor(1u);
					m_pHalfDecaySimpleGradient3 = null;
				}
			}
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			CallNativeDestructor();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}

	/// <summary>
	/// Releases its object through the single destroy-and-free native call, like
	/// TDecaySimpleGradientBridge.
	/// </summary>
	public class THalfDecaySimpleGradientBridge : IDisposable
	{
		unsafe private THalfDecaySimpleGradient* m_pHalfDecaySimpleGradient;

		#region IDisposable Members

		private void CallNativeDestructor()
		{
			unsafe 
			{
				THalfDecaySimpleGradient* p_HalfDecaySimpleGradient = m_pHalfDecaySimpleGradient;

				if (p_HalfDecaySimpleGradient != null)
				{
					// Call destructor and deallocate memory
					p_HalfDecaySimpleGradient->ScalarDeletingDestructor(1u);
					m_pHalfDecaySimpleGradient = null;
				}
			}
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			CallNativeDestructor();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}

	public class THistogramAnalysisBridge
	{
	
	}

	public class TIdempotentGeodesicTransformsBridge : IDisposable
	{
		unsafe private TIdempotentGeodesicTransforms* m_pIdempotentGeodesicTransforms;

		/// <summary>
		/// Constructs the native object in a NativeHeap block and frees that block if Construct
		/// throws.
		/// </summary>
		unsafe public TIdempotentGeodesicTransformsBridge()
		{
			TIdempotentGeodesicTransforms* _tp_this = (TIdempotentGeodesicTransforms*) NativeHeap.New((ulong) sizeof(TIdempotentGeodesicTransforms));
			try
			{
				// call native ctor
				m_pIdempotentGeodesicTransforms = _tp_this != null ? _tp_this->Construct() : null;
			}
			catch
			{
				NativeHeap.Delete(_tp_this, (ulong) sizeof(TIdempotentGeodesicTransforms));
				throw;
			}
		}
		#region IDisposable Members

		private void CallNativeDestructor()
		{
			unsafe 
			{
				TIdempotentGeodesicTransforms* p_IdempotentGeodesicTransforms = m_pIdempotentGeodesicTransforms;

				if (p_IdempotentGeodesicTransforms != null)
				{
					TIdempotentGeodesicTransforms* tmp = p_IdempotentGeodesicTransforms;
					// Call destructor
					tmp->Destruct();
					// Deallocate memory
					NativeHeap.Delete(tmp, (ulong) sizeof(TIdempotentGeodesicTransforms));
					m_pIdempotentGeodesicTransforms = null;
				}
			}
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			CallNativeDestructor();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion

	}

	/// <summary>
	/// Releases its object through the single destroy-and-free native call.
	/// </summary>
	public class TIGTSimpleApplicationsBridge : IDisposable
	{
		unsafe private TIGTSimpleApplications* m_pIGTSimpleApplications;

		#region IDisposable Members

		private void CallNativeDestructor()
		{
			unsafe 
			{
				TIGTSimpleApplications* p_IGTSimpleApplications = m_pIGTSimpleApplications;

				if (p_IGTSimpleApplications != null)
				{
					// Call destructor and deallocate memory
					p_IGTSimpleApplications->ScalarDeletingDestructor(1u);
					m_pIGTSimpleApplications = null;
				}
			}
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			CallNativeDestructor();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}

	public class TLaplacienGradientsBridge
	{
	
	}

	public class TMiniGradientBridge
	{
	
	}

	public class TNormalizedGrayscaleCrossCorrelationBridge
	{
	
	}

	public class TOptimizedImageUtilitiesBridge
	{
	
	}

	/// <summary>
	/// Releases its object by calling the destructor and then NativeHeap.Delete with the matching
	/// size.
	/// </summary>
	public class TPatternBasedSegmentationBridge : IDisposable
	{
		unsafe private TPatternBasedSegmentation* m_pPatternBasedSegmentation;

		#region IDisposable Members

		private void CallNativeDestructor()
		{
			unsafe 
			{
				TPatternBasedSegmentation* p_PatternBasedSegmentation = m_pPatternBasedSegmentation;

				if (p_PatternBasedSegmentation != null)
				{
					TPatternBasedSegmentation* tmp = p_PatternBasedSegmentation;
					// Call destructor
					tmp->Destruct();
					// Deallocate memory
					NativeHeap.Delete(tmp, (ulong) sizeof(TPatternBasedSegmentation));
					m_pPatternBasedSegmentation = null;
				}
			}
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			CallNativeDestructor();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}

	public class TPatternMatcherBridge : IDisposable
	{
		unsafe private TPatternMatcher* m_pPatternMatcher;

		/// <summary>
		/// The margin getters read fields of the native object directly. They need a non-null
		/// m_pPatternMatcher, which means they must be used before Dispose has run.
		/// </summary>
		unsafe public int LeftMargin
		{
			get
			{
				return m_pPatternMatcher->LeftMargin;
			}
		}

		unsafe public int RightMargin
		{
			get
			{
				return m_pPatternMatcher->RightMargin;
			}
		}

		unsafe public int TopMargin
		{
			get
			{
				return m_pPatternMatcher->TopMargin;
			}
		}

		unsafe public int BottomMargin
		{
			get
			{
				return m_pPatternMatcher->BottomMargin;
			}
		}

		/// <summary>
		/// CertaintyThreshold and AcceptanceThreshold are read-only here. They can only be changed
		/// together through Thresholds.
		/// </summary>
		unsafe public float CertaintyThreshold
		{
			get
			{
				return m_pPatternMatcher->CertaintyThreshold;
			}
		}

		unsafe public float AcceptanceThreshold
		{
			get
			{
				return m_pPatternMatcher->AcceptanceThreshold;
			}
		}

		/// <summary>
		/// Sets both thresholds in one native call, so the pair is updated at the same time.
		/// </summary>
		unsafe public void Thresholds(float certaintyThreshold, float acceptanceThreshold)
		{
			m_pPatternMatcher->Thresholds(certaintyThreshold, acceptanceThreshold);
		}

		/// <summary>
		/// Reads and writes the first byte of the native object instead of going through a named
		/// member. The getter treats any nonzero byte as true. The U1 marshalling matches a
		/// one-byte boolean.
		/// </summary>
		unsafe public bool HighAccuracy
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return *(byte *) m_pPatternMatcher != 0;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				*(bool *) m_pPatternMatcher = value;
			}
		}

		#region IDisposable Members

		/// <summary>
		/// Runs the destructor, then NativeHeap.Delete with sizeof(TPatternMatcher), then clears
		/// the pointer.
		/// </summary>
		private void CallNativeDestructor()
		{
			unsafe 
			{
				TPatternMatcher* p_PatternMatcher = m_pPatternMatcher;

				if (p_PatternMatcher != null)
				{
					TPatternMatcher* tmp = p_PatternMatcher;
					// Call destructor
					tmp->Destruct();
					// Deallocate memory
					NativeHeap.Delete(tmp, (ulong) sizeof(TPatternMatcher));
					m_pPatternMatcher = null;
				}
			}
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			CallNativeDestructor();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}

	public class TRgbImageUtilitiesBridge
	{
	
	}

	public class TRotationBridge
	{
	
	}

	public class TRunningMedianBridge : IDisposable
	{
		unsafe private TRunningMedian* m_pRunningMedian;
		/// <summary>
		/// Static switch forwarded to TRunningMedian. It is shared by every instance in the
		/// process, not set per bridge.
		/// </summary>
		public static bool DoCheckIntegrity
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return TRunningMedian.DoCheckIntegrity;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				TRunningMedian.DoCheckIntegrity = value;
			}
		}

		/// <summary>
		/// Reads and writes the first four bytes of the native object as an int. A value set here
		/// takes effect on the native object immediately.
		/// </summary>
		unsafe public int StabilityThreshold
		{
			get
			{
				return *(int *) m_pRunningMedian;
			}
			set
			{
				*(int *) m_pRunningMedian = value;
			}
		}

		#region IDisposable Members

		/// <summary>
		/// Runs the destructor, then NativeHeap.Delete, then nulls the field so Reset and
		/// RollingMedian see a null pointer afterwards.
		/// </summary>
		private void CallNativeDestructor()
		{
			unsafe 
			{
				TRunningMedian* p_RunningMedian = m_pRunningMedian;

				if (p_RunningMedian != null)
				{
					TRunningMedian* tmp = p_RunningMedian;
					// Call destructor
					tmp->Destruct();
					// Deallocate memory
					NativeHeap.Delete(tmp, (ulong) sizeof(TRunningMedian));
					m_pRunningMedian = null;
				}
			}
		}

		/// <summary>
		/// Forwards straight to the native Reset. The bridge keeps no state of its own.
		/// </summary>
		unsafe public void Reset()
		{
			m_pRunningMedian->Reset();
		}

		/// <summary>
		/// Passes one byte sample to the native object and returns its byte result unchanged. No
		/// state is kept on the managed side.
		/// </summary>
		unsafe public byte RollingMedian(byte nextValue)
		{
			return m_pRunningMedian->RollingMedian(nextValue);
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			CallNativeDestructor();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}

	public class TSamplingBridge
	{
	
	}

	public class TSeededRegionGrowingBridge : IDisposable
	{
		unsafe private TSeededRegionGrowing* m_pSeededRegionGrowing;

		#region IDisposable Members

		private void CallNativeDestructor()
		{
			unsafe 
			{
				TSeededRegionGrowing* p_SeededRegionGrowing = m_pSeededRegionGrowing;

				if (p_SeededRegionGrowing != null)
				{
					TSeededRegionGrowing* tmp = p_SeededRegionGrowing;
					// Call destructor
					tmp->Destruct();
					// Deallocate memory
					NativeHeap.Delete(tmp, (ulong) sizeof(TSeededRegionGrowing));
					m_pSeededRegionGrowing = null;
				}
			}
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			CallNativeDestructor();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}

	public class TSharpenBridge
	{
	
	}

	public class TSmoothBridge
	{
	
	}

	public class TSobelOperatorBridge
	{
	
	}

	public class TSseHelperBridge
	{
		/// <summary>
		/// Static switch forwarded to TSseHelper.ForbidSSE. Changing it affects every native caller
		/// in the process that reads that flag.
		/// </summary>
		public static bool ForbidSSE
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return TSseHelper.ForbidSSE;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				TSseHelper.ForbidSSE = value;
			}
		}
	}

	public class TWarpAndSubtractBridge
	{
		/// <summary>
		/// Passes every pointer and dimension to the native routine unchanged, with no null or size
		/// checks here. The caller must keep all buffers and the matrix valid, and pinned if they
		/// are managed, for the duration of the call.
		/// </summary>
		unsafe public static void PerspectiveNearestNeighborWarpAndSubtract(byte *templatePixels, int templateWidth, int templateHeight, int templatePitch, byte *warpedPixels, int warpedWidth, int warpedHeight, int warpedPitch, byte *destinationPixels, int destinationPitch, double *perpectiveMatrix)
		{
			TWarpAndSubtract.PerspectiveNearestNeighborWarpAndSubtract(templatePixels, templateWidth, templateHeight, templatePitch, warpedPixels, warpedWidth, warpedHeight, warpedPitch, destinationPixels, destinationPitch, perpectiveMatrix);
		}

	}
}
