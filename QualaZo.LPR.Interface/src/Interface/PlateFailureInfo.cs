/*
 * Holds the result of each plate-reading stage as a flag plus a failure reason, with a shallow
 * Clone and a Reset that returns every member to null or false.
 */
namespace QualaZo.LPR.Interface
{
    public class PlateFailureInfo
    {
	    /// <summary>
        /// Null if no failure
        /// </summary>
        public string FailureReason { get; set;  }
        public bool PlateFound { get; set;  }
        public bool GoodSegmentation { get; set; }
        public bool GoodClassification { get; set;  }
        public bool GoodValidation { get; set; }
        public bool GoodMultiContextValidation { get; set;  }

	    public PlateFailureInfo Clone()
	    {
		    // A memberwise copy is enough because every member is a string or a bool, so the copy
		    // and the original share nothing that can be changed in place.
		    return (PlateFailureInfo)MemberwiseClone();
	    }

	    public void Reset()
	    {
		    FailureReason = null;
		    PlateFound = false;
		    GoodSegmentation = false;
		    GoodClassification = false;
		    GoodValidation = false;
		    GoodMultiContextValidation = false;
	    }
    }
}
