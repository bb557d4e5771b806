/*
 * Carries one license-plate read: the recognized text, per-character scores and component data,
 * pixel and physical plate geometry, timing and flags, and writes them to and reads them from XML
 * through the BaseXmlSerializer helpers. Setting Read or AnsiRead also recomputes a cached copy
 * with every NonCharacter removed, and setting ComponentInfos rebuilds both strings and the score
 * array from the components. The copy constructor, Copy and Clone all go through Update, which
 * puts arrays, component infos, image parameters and a cloneable trigger context into new objects.
 * Width and Height add a per-instance round-up that is taken from a static default when the object
 * is created.
 */
using System;
using System.Text;
using System.Xml;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using QualaZo.Common.Utilities.Geometry;
using QualaZo.Common.Utilities.XmlSerialization;

namespace QualaZo.LPR.Interface
{
	/// <summary>
	/// The fixed Guid gives the type a stable COM identity.
	/// </summary>
	[Serializable]
	[Guid("0BE94377-3C71-4e8a-A5A0-01AA76EEB9B2")]
	public class PlateInfo : BaseXmlSerializer
	{
		/// <summary>
		/// The Read and AnsiRead setters strip this marker out to build NoNonCharacterRead and
		/// NoNonCharacterAnsiRead.
		/// </summary>
		public const char NonCharacter = '-';
		public const char UnknownCharacter = '?';
		public const char Separator = '.';
		public const char Dot = '*';

		#region Variables
		
		/// <summary>
		/// Backing fields for Read and AnsiRead; assign through the properties so the stripped
		/// copies stay in step with them.
		/// </summary>
		string m_read = null;
		string m_ansiRead = null;
		/// <summary>
		/// <see cref="Scores"/>
		/// </summary>
		protected float[] _scores = null;
		/// <summary>
		/// <see cref="NoNonCharacterRead"/>
		/// </summary>
		private string m_noNonCharacterRead = null;
		/// <summary>
		/// <see cref="NoNonCharacterAnsiRead"/>
		/// </summary>
		private string m_noNonCharacterAnsiRead = null;
		/// <summary>
		/// <see cref="ComponentInfos"/>
		/// </summary>
		protected ComponentInfo[] _componentInfos = null;

		/// <summary>
		/// Update with a null source also puts this back to true.
		/// </summary>
		public bool IsBlackOnWhite { get; set; } = true;
	    /// <summary>
	    /// The dictionary instance never changes: copies refill it with CopyFrom and a null update
	    /// clears it, so a reference obtained from CustomFieldsDictionary stays valid for the
	    /// object's life.
	    /// </summary>
	    private readonly CustomFieldsDictionary m_customFieldsDictionary = new CustomFieldsDictionary();

		/// <summary>
		/// Starts as the creation time, but Update overwrites it with the source's value, while
		/// UpdateExceptTimeStamp leaves it and TimeSpan untouched.
		/// </summary>
		public DateTime TimeStamp = DateTime.Now;
		public int NumberOfSamePlates = 1;
		#endregion
		#region OCR Read Info

		//new lpr corners
		public Point2d[] WholePlateCornersInSourceImage = null;
		/// <summary>
		/// WholePlatePhysicalRectangle centres this size on the origin.
		/// </summary>
		public SizeF WholePlatePhysicalSize;

		//new lpr corners
		public Point2d[] CharactersBoundingBoxCornersInSourceImage = null;
		public RectangleF CharactersBoundingBoxPhysicalRectangle;

		//Cur settings
		public int Left = 0;
		public int Right = 0;
		public int Top = 0;
		public int Bottom = 0;
		public BorderType BorderType;
		public FrameTouch FrameTouch;
		public float Slope = 0;
		public int LeftBorderX;
		public int LeftBorderY;
		public int RightBorderX;
		public int RightBorderY;
		public float AverageBackground = 0;
		public float AverageForeground = 0;

	    public bool PlateRaisedAnEvent = false;//determines whether the plate in question raised an event - basically tells us if this is the "best read"

		public TimeSpan TimeSpan;//time that passes between this read and the read that raised an event

		public int NumberOfNoReads = 0;//nb of no reads encountered right before this plate... (used in Campus Mode at this moment)
		public bool FakePlateInfo = false;
		public float ConfidenceScore = 0;

		/// <summary>
		/// May hold null; the RegionOfInterest getter turns null into an empty string.
		/// </summary>
		private string m_regionOfInterest;

	    public enum vehicleState
	    {
		    Unknown = 0,
		    Closer = 1,				//top-right cookie cutter
		    Farther = 2				//left-bottom cookie cutter
	    }
		#endregion
		#region Constructors
		/// <summary>
		/// With a null source the new object gets empty reads and zeroed bounds, and TimeStamp
		/// keeps the construction time because Update returns before copying it.
		/// </summary>
		public PlateInfo(PlateInfo pPlateInfo)
		{
			Update(pPlateInfo);
		}
		//Used for desirialization
		public PlateInfo()
		{
		}
		/// <summary>
		/// Copies everything UpdateExceptTimeStamp copies, then TimeStamp and TimeSpan; both are
		/// skipped when the source is null.
		/// </summary>
		protected void Update(PlateInfo pPlateInfo)
		{
			UpdateExceptTimeStamp(pPlateInfo);
			if (pPlateInfo == null)
			{
				return;
			}
			TimeStamp = pPlateInfo.TimeStamp;
			TimeSpan = pPlateInfo.TimeSpan;
		}
		/// <summary>
		/// With a null source, only the read strings, scores, region, failure index, whole-plate
		/// corners, bounds, slope, custom fields, image parameters and colour polarity are reset;
		/// every other member keeps its current value.
		/// </summary>
		protected void UpdateExceptTimeStamp(PlateInfo pPlateInfo)
		{
			if (pPlateInfo == null)
			{
				// Assigned through the property so NoNonCharacterRead is reset as well.
				Read = string.Empty;
				_scores = null;
				AnsiRead = string.Empty;
				RegionOfInterest = string.Empty;
				FailureIndex = 0;
				WholePlateCornersInSourceImage = null;
				Left = Right = Top = Bottom = 0;
				Slope = 0;
				m_customFieldsDictionary.Clear();
                PlateImageParameters = null;
                IsBlackOnWhite = true;
				return;
			}
		    IsOverExposed = pPlateInfo.IsOverExposed;
			// Each component is cloned into a new array, and an empty source array becomes null.
			// The field is set directly, so Read, AnsiRead and scores are not rebuilt from the
			// components here; they are copied from the source below.
			if (pPlateInfo.ComponentInfos != null && pPlateInfo.ComponentInfos.Length > 0)
			{
				this._componentInfos = new ComponentInfo[pPlateInfo.ComponentInfos.Length];
				for (int index = 0; index < pPlateInfo.ComponentInfos.Length; index++)
				{
					this._componentInfos[index] = pPlateInfo.ComponentInfos[index].Clone();
				}					
			}
			else
			{
				this._componentInfos = null;					
			}
			// Going through the setters recomputes the NoNonCharacter copies instead of copying
			// them.
			Read = pPlateInfo.Read;
			AnsiRead = pPlateInfo.AnsiRead;
			// Fills the existing dictionary rather than replacing it, so its reference does not
			// change.
			m_customFieldsDictionary.CopyFrom(pPlateInfo.CustomFieldsDictionary);
			// A new array, so later writes to this copy's scores do not reach the source's array.
			this._scores = pPlateInfo.Scores == null ? null : (float[])pPlateInfo.Scores.Clone();
			RegionOfInterest = pPlateInfo.RegionOfInterest;
			FailureIndex = pPlateInfo.FailureIndex;
			Left = pPlateInfo.Left;
			Right = pPlateInfo.Right;
			Top = pPlateInfo.Top;
			Bottom = pPlateInfo.Bottom;
			BorderType = pPlateInfo.BorderType;
			FrameTouch = pPlateInfo.FrameTouch;
			Slope = pPlateInfo.Slope;
			LeftBorderX = pPlateInfo.LeftBorderX;
			LeftBorderY = pPlateInfo.LeftBorderY;
			RightBorderX = pPlateInfo.RightBorderX;
			RightBorderY = pPlateInfo.RightBorderY;
			AverageBackground = pPlateInfo.AverageBackground;
			AverageForeground = pPlateInfo.AverageForeground;
			PlateRaisedAnEvent = pPlateInfo.PlateRaisedAnEvent;
			FakePlateInfo = pPlateInfo.FakePlateInfo;
			NumberOfSamePlates = pPlateInfo.NumberOfSamePlates;
			NumberOfNoReads = pPlateInfo.NumberOfNoReads;
			ConfidenceScore = pPlateInfo.ConfidenceScore;

		    // Both corner arrays are cloned into new arrays; a null source array stays null.
		    WholePlateCornersInSourceImage = pPlateInfo.WholePlateCornersInSourceImage == null
				    ? null
				    : (Point2d[])pPlateInfo.WholePlateCornersInSourceImage.Clone();
            WholePlatePhysicalSize = pPlateInfo.WholePlatePhysicalSize;

            CharactersBoundingBoxCornersInSourceImage = pPlateInfo.CharactersBoundingBoxCornersInSourceImage == null
                    ? null
                    : (Point2d[])pPlateInfo.CharactersBoundingBoxCornersInSourceImage.Clone();
            CharactersBoundingBoxPhysicalRectangle = pPlateInfo.CharactersBoundingBoxPhysicalRectangle;

			IsBlackOnWhite = pPlateInfo.IsBlackOnWhite;
		    // Copied so Width and Height match the source even if CreationSizeRoundUp has changed
		    // since the source was created.
		    _sizeRoundUp = pPlateInfo._sizeRoundUp;

		    if (pPlateInfo.PlateImageParameters != null)
		    {
			    PlateImageParameters = pPlateInfo.PlateImageParameters.Clone();
		    }
		    else
		    {
			    PlateImageParameters = null;
		    }

            // A trigger context that implements ICloneable is cloned; any other context is shared
            // by reference with the source.
            if (pPlateInfo.TriggerContext == null)
		    {
			    TriggerContext = null;
		    }
		    else
		    {
			    ICloneable cloneable = pPlateInfo.TriggerContext as ICloneable;
			    if (cloneable != null)
			    {
				    TriggerContext = cloneable.Clone();
			    }
			    else
			    {
				    TriggerContext = pPlateInfo.TriggerContext;
			    }
		    }
		}
		/// <summary>
		/// Never returns null: an unset or null region reads as an empty string.
		/// </summary>
		public string RegionOfInterest
		{
			get { return m_regionOfInterest ?? string.Empty; }
			set { m_regionOfInterest = value; }
		}
		/// <summary>
		/// <see cref="FailureCode"/>
		/// </summary>
		public int FailureIndex { get; set; }

		/// <summary>
		/// Used in CMR. Saved here for the NoPlates
		/// </summary>
		public object TriggerContext { get; set; }

		/// <summary>
		/// x coordinates go to Left and Right, y coordinates to Top and Bottom.
		/// </summary>
		public PlateInfo(bool pIsLeftRectangle,
			int pXmin, int pYmin, int pXmax, int pYmax)
		{
			Left = pXmin;
			Right = pXmax;
			Top = pYmin;
			Bottom = pYmax;
		}

		/// <summary>
		/// Same mapping as the constructor above, plus the slope.
		/// </summary>
		public PlateInfo(bool pIsLeftRectangle,
			int pXmin, int pYmin, int pXmax, int pYmax, float pSlope)
		{
			Left = pXmin;
			Right = pXmax;
			Top = pYmin;
			Bottom = pYmax;
			Slope = pSlope;
		}

		/// <summary>
		/// The scores array is stored as given, not copied, so changes the caller makes to it later
		/// show through Scores.
		/// </summary>
		public PlateInfo(string pRead, string pAnsiRead, float[] pScores)
		{
			Read = pRead;
			AnsiRead = pAnsiRead;
			_scores = pScores;
		}

		/// <summary>
		/// Clips plate XCoordinate between the given width
		/// </summary>
		public PlateInfo XBounds(int pWidth)
		{
			// Clamps Left at 0 and pulls Right back to pWidth - 2 once it reaches pWidth - 1; for
			// example, with pWidth 640 and Right 639, Right becomes 638. Top and Bottom are
			// untouched, and returning this allows chaining.
			if (Left < 0)
				Left = 0;
			if (Right >= pWidth - 1)
				Right = pWidth - 2;
			return this;
		}
		#endregion
		/// <summary>
		/// Any reads will be nullified.
		/// </summary>
		/// <returns>Remaining reads</returns>
		public ComponentInfo[] RemoveComponentAt(int pIndex)
		{
			//Nullify the element to be removed
			Array.Clear(_componentInfos, pIndex, 1);

			//Will contain all non null reads
			ComponentInfo[] read = new ComponentInfo[_componentInfos.Length - 1];

			//Copy from _componentInfos to read, sections 
			//	*before and *after the element to be removed
			if (pIndex > 0)
				System.Array.Copy(_componentInfos, 0, read, 0, pIndex);
			// Shifts the tail down one slot: with 5 components and pIndex 2, read has 4 slots, and
			// this copies source slots 3 and 4 into 2 and 3. When pIndex is the last index,
			// nothing is copied here.
			if (read.Length > pIndex)
				System.Array.Copy(_componentInfos, pIndex + 1, read, pIndex,
					read.Length - pIndex);
			// The field is set directly, so Read, AnsiRead and Scores are not rebuilt and still
			// hold the removed component's character and score.
			_componentInfos = read;
			return _componentInfos;
		}
		#region SerializeMethod
		public PlateInfo(byte[] pXmlBuffer)
		{
			Deserialize(pXmlBuffer);
		}

		public PlateInfo(Stream pStream)
		{
			Deserialize(pStream);
		}

		public PlateInfo(XmlElement pRootElement)
		{
			Deserialize(pRootElement);
		}

		/// <summary>
		/// Reads the whole file as text and passes it to the base class's string Deserialize.
		/// </summary>
		public PlateInfo(string pFileName)
		{
			string xmlContent = File.ReadAllText(pFileName);
			Deserialize(xmlContent);
		}

		protected override Version CurrentVersion { get { return _currentVersion; } }

		/// <summary>
		/// The assembly version is read once, when the type is initialized, and is written into
		/// every serialized PlateInfo.
		/// </summary>
		private static readonly Version _currentVersion = Assembly.GetExecutingAssembly().GetName().Version;

		/// <summary>
		/// Writes a PlateInfo element with its version and one child per member. IsOverExposed,
		/// FailureIndex, IsBlackOnWhite, custom fields, image parameters and the trigger context
		/// are not written, so they do not survive a round trip.
		/// </summary>
		public override void Serialize(XmlElement pRootElement)
		{
			XmlElement root = CreateClassXmlElement(pRootElement, _className);
			WriteXmlVersion(root, CurrentVersion);

			WriteElementValue(root, _keyRead, Read);
			WriteElementValue(root, _keyAnsiRead, AnsiRead);
			WriteElementValue(root, _keyRegionOfInterest, RegionOfInterest);
			WriteElementArray(root, _keyScores, _scores);
			WriteElementValue(root, _keyLeft, Left);
			WriteElementValue(root, _keyRight, Right);
			WriteElementValue(root, _keyTop, Top);
			WriteElementValue(root, _keyBottom, Bottom);
			WriteElementValue(root, KeySizeRoundUp, _sizeRoundUp);
			WriteElementValue(root, _keyBorderType, BorderType);
			WriteElementValue(root, _keyFrameTouch, FrameTouch);
			WriteElementValue(root, _keySlope, Slope);
			WriteElementValue(root, _keyLeftBorderX, LeftBorderX);
			WriteElementValue(root, _keyLeftBorderY, LeftBorderY);
			WriteElementValue(root, _keyRightBorderX, RightBorderX);
			WriteElementValue(root, _keyRightBorderY, RightBorderY);
			WriteElementValue(root, _keyAverageBackground, AverageBackground);
			WriteElementValue(root, _keyAverageForeground, AverageForeground);
			WriteElementValue(root, _keyPlateRaisedAnEvent, PlateRaisedAnEvent);
			WriteElementValue(root, _keyFakePlateInfo, FakePlateInfo);
			WriteElementValue(root, _keyTimStamp, TimeStamp);
			WriteElementValue(root, KeyTimeSpan, TimeSpan);
			WriteElementValue(root, _keyNumberOfSamePlates, NumberOfSamePlates);
			WriteElementValue(root, _keyNumberOfNoReads, NumberOfNoReads);
			WriteElementValue(root, KeyConfidenceScore, ConfidenceScore);

			WriteElementArray(root, KeyWholePlateCornersInSourceImage, WholePlateCornersInSourceImage);
			WriteElementValue(root, KeyWholePlatePhysicalSize, WholePlatePhysicalSize);
			
			WriteElementArray(root, KeyCharactersBoundingBoxCornersInSourceImage, CharactersBoundingBoxCornersInSourceImage);
			WriteElementValue(root, KeyCharactersBoundingBoxPhysicalRectangle, CharactersBoundingBoxPhysicalRectangle);

			WriteElementArray(root, _keyComponentInfos, _componentInfos);

		}
		/// <summary>
		/// Reads the same keys Serialize writes, passing each member's current value and its
		/// expected type to the base helpers.
		/// </summary>
		protected override void Deserialize(XmlElement pRootElement)
		{
			XmlElement root = ReadClassXmlElement(pRootElement, _className);
			ReadXmlVersion(root);

			// Assigned through the setter, so NoNonCharacterRead is rebuilt instead of being
			// stored in the XML.
			Read = (string)ReadElementValue(root, _keyRead, Read, typeof(string));
			AnsiRead = (string)ReadElementValue(root, _keyAnsiRead, AnsiRead, typeof(string));
			RegionOfInterest = (string)ReadElementValue(root, _keyRegionOfInterest, RegionOfInterest, typeof(string));
			_scores = (float[])ReadElementArray(root, _keyScores, _scores, typeof(float[]));
			Left = (int)ReadElementValue(root, _keyLeft, Left, typeof(int));
			Right = (int)ReadElementValue(root, _keyRight, Right, typeof(int));
			Top = (int)ReadElementValue(root, _keyTop, Top, typeof(int));
			Bottom = (int)ReadElementValue(root, _keyBottom, Bottom, typeof(int));
			// Restored so Width and Height match the writer's values, not the current static
			// default.
			_sizeRoundUp = (int)ReadElementValue(root, KeySizeRoundUp, _sizeRoundUp, typeof(int));
			BorderType = (BorderType)ReadElementValue(root, _keyBorderType, BorderType, typeof(BorderType));
			FrameTouch = (FrameTouch)ReadElementValue(root, _keyFrameTouch, FrameTouch, typeof(FrameTouch));
			Slope = (float)ReadElementValue(root, _keySlope, Slope, typeof(float));
			LeftBorderX = (int)ReadElementValue(root, _keyLeftBorderX, LeftBorderX, typeof(int));
			LeftBorderY = (int)ReadElementValue(root, _keyLeftBorderY, LeftBorderY, typeof(int));
			RightBorderX = (int)ReadElementValue(root, _keyRightBorderX, RightBorderX, typeof(int));
			RightBorderY = (int)ReadElementValue(root, _keyRightBorderY, RightBorderY, typeof(int));
			AverageBackground = (float)ReadElementValue(root, _keyAverageBackground, AverageBackground, typeof(float));
			AverageForeground = (float)ReadElementValue(root, _keyAverageForeground, AverageForeground, typeof(float));
			PlateRaisedAnEvent = (bool)ReadElementValue(root, _keyPlateRaisedAnEvent, PlateRaisedAnEvent, typeof(bool));
			FakePlateInfo = (bool)ReadElementValue(root, _keyFakePlateInfo, FakePlateInfo, typeof(bool));
			TimeStamp = (DateTime)ReadElementValue(root, _keyTimStamp, TimeStamp, typeof(DateTime));
			TimeSpan = (TimeSpan)ReadElementValue(root, KeyTimeSpan, TimeSpan, typeof(TimeSpan));
			NumberOfSamePlates = (int)ReadElementValue(root, _keyNumberOfSamePlates, NumberOfSamePlates, typeof(int));
			NumberOfNoReads = (int)ReadElementValue(root, _keyNumberOfNoReads, NumberOfNoReads, typeof(int));
			ConfidenceScore = (float)ReadElementValue(root, KeyConfidenceScore, ConfidenceScore, typeof(float));

			WholePlateCornersInSourceImage = (Point2d[])ReadElementArray(root, KeyWholePlateCornersInSourceImage, WholePlateCornersInSourceImage, typeof(Point2d[]));
			WholePlatePhysicalSize = (SizeF)ReadElementValue(root, KeyWholePlatePhysicalSize, WholePlatePhysicalSize, typeof(SizeF));

			CharactersBoundingBoxCornersInSourceImage = (Point2d[])ReadElementArray(root, KeyCharactersBoundingBoxCornersInSourceImage, CharactersBoundingBoxCornersInSourceImage, typeof(Point2d[]));
			CharactersBoundingBoxPhysicalRectangle = (RectangleF) ReadElementValue(root, KeyCharactersBoundingBoxPhysicalRectangle, CharactersBoundingBoxPhysicalRectangle, typeof(RectangleF));
			// Assigned to the field, not through ComponentInfos, so the Read, AnsiRead and Scores
			// loaded above are kept rather than rebuilt from the components.
			_componentInfos = (ComponentInfo[]) ReadElementArray(root, _keyComponentInfos, _componentInfos, typeof(ComponentInfo[]));
		}

		#endregion

		#region XML Key
		/// <summary>
		/// These names are the XML element names; renaming one stops data written under the old
		/// name from being read back into that member.
		/// </summary>
		private const string _className = "PlateInfo";

		private const string _keyRead = "Read";
		private const string _keyAnsiRead = "AnsiRead";
		private const string _keyRegionOfInterest = "RegionOfInterest";
		private const string _keyScores = "Scores";
		private const string _keyLeft = "Left";
		private const string _keyRight = "Right";
		private const string _keyTop = "Top";
		private const string _keyBottom = "Bottom";
		private const string KeySizeRoundUp = "SizeRoundUp";
		/// <summary>
		/// Default round-up, copied into each new instance's _sizeRoundUp when the instance is
		/// created.
		/// </summary>
		static protected int _creationSizeRoundUp = 2;
		private const string _keyComponentInfos = "ComponentInfos";
		private const string _keyBorderType = "BorderType";
		private const string _keyFrameTouch = "FrameTouch";
		private const string _keySlope = "Slope";
		private const string _keyLeftBorderX = "LeftBorderX";
		private const string _keyLeftBorderY = "LeftBorderY";
		private const string _keyRightBorderX = "RightBorderX";
		private const string _keyRightBorderY = "RightBorderY";
		private const string _keyAverageBackground = "AverageBackground";
		private const string _keyAverageForeground = "AverageForeground";
		private const string _keyPlateRaisedAnEvent = "PlateRaisedAnEvent";
		private const string _keyFakePlateInfo = "FakePlateInfo";
		private const string _keyTimStamp = "TimeStamp";
		private const string KeyTimeSpan = "TimeSpan";
		private const string _keyNumberOfSamePlates = "NumberOfSamePlates";
		private const string _keyNumberOfNoReads = "NumberOfNoReads";
		private const string KeyConfidenceScore = "ConfidenceScore";

		private const string KeyWholePlateCornersInSourceImage = "WholePlateCornersInSourceImage";
		private const string KeyWholePlatePhysicalSize = "WholePlatePhysicalSize";

		private const string KeyCharactersBoundingBoxCornersInSourceImage = "CharactersBoundingBoxCornersInSourceImage";
		private const string KeyCharactersBoundingBoxPhysicalRectangle = "CharactersBoundingBoxPhysicalRectangle";
		#endregion

		/// <summary>
		/// best case expectation : IncludesNonCharacters + RemovedLimitCharacters + FixeSize + Slope + ...
		/// </summary>
		public string Read
		{
			get { return m_read; }
			set 
			{
				m_read = value;
				// Removes every NonCharacter, so "AB-12-3" becomes "AB123". A null value stays
				// null, and the IndexOf check skips Replace when no marker is present.
				m_noNonCharacterRead = value != null && value.IndexOf(NonCharacter) >= 0 ? value.Replace(NonCharacter.ToString(), "") : value;
			}
		}

		/// <summary>
		/// best case expectation : IncludesNonCharacters + RemovedLimitCharacters + FixeSize + Slope + ...
		/// </summary>
		public string AnsiRead
		{
			get { return m_ansiRead; }
			set
			{
				m_ansiRead = value;
				// Same stripping as Read, applied to the ANSI text.
				m_noNonCharacterAnsiRead = value != null && value.IndexOf(NonCharacter) >= 0 ? value.Replace(NonCharacter.ToString(),"") : value;                
			}
		}

		public float[] Scores
		{
			get { return _scores; }
            set
            {
				// Stores the reference without copying and does not change Read or AnsiRead.
				_scores = value;
            }
		}

		/// <summary>
		/// Best case expectation: NoNonCharacters + FixeSize + Slope
		/// </summary>
		public string NoNonCharacterRead { get { return m_noNonCharacterRead; } }

		/// <summary>
		/// Best case expectation: NoNonCharacters + FixeSize + Slope
		/// </summary>
		public string NoNonCharacterAnsiRead { get { return m_noNonCharacterAnsiRead; } }

		public ComponentInfo[] ComponentInfos
		{
			get { return _componentInfos; }
			set
			{
				// Null clears both reads to empty and drops the scores. Otherwise Read, AnsiRead
				// and Scores are rebuilt: components with FirstClass values A, B, 7 and FirstScore
				// 0.9, 0.8, 0.95 give Read "AB7" and Scores [0.9, 0.8, 0.95].
				_componentInfos = value;
				if (value == null)
				{
					Read = string.Empty;
					AnsiRead = string.Empty;
					_scores = null;
					return;
				}
				StringBuilder read = new StringBuilder();
				StringBuilder ansiRead = new StringBuilder();
				// One score slot per component; an empty array yields empty reads and a
				// zero-length score array, and every element must be non-null.
				this._scores = new float[_componentInfos.Length];
				for (int index = 0; index < _componentInfos.Length; index++)
				{
					ansiRead.Append(_componentInfos[index].FirstClass);
					read.Append(_componentInfos[index].FirstClass);
					this._scores[index] = _componentInfos[index].FirstScore;
				}
				Read = read.ToString();
				AnsiRead = ansiRead.ToString();
			}
		}

		public Rectangle Rectangle
		{
			get
			{
				// Uses Left and Top with the rounded-up Width and Height, not Right and Bottom
				// directly.
				return new Rectangle(Left, Top, Width, Height);
			}
		}
		/// <summary>
		/// Get or set the roundness for Height and Width
		/// </summary>
		public static int CreationSizeRoundUp
		{
			// Changing this affects only objects created afterwards; existing instances keep their
			// own _sizeRoundUp.
			get { return _creationSizeRoundUp; }
			set { PlateInfo._creationSizeRoundUp = value; }
		}
		protected int _sizeRoundUp = _creationSizeRoundUp;
		
		/// <summary>
		/// Get the height.
		/// In reality height is rounded to the nearest int
		/// </summary>
		public int Height
		{
			get
			{
				// For example, Top 20, Bottom 49 and round-up 2 give a height of 31.
				return Bottom - Top + _sizeRoundUp;
			}
		}
		/// <summary>
		/// Get the width.
		/// In reality width is rounded to the nearest int
		/// </summary>
		public int Width
		{
			get
			{
				// For example, Left 100, Right 199 and round-up 2 give a width of 101.
				return Right - Left + _sizeRoundUp;
			}
		}

		public bool IsOverExposed { get; set; }
		
		public float AspectRatio
		{
			get
			{
				// A non-positive height returns 0 instead of dividing; width 101 and height 31
				// give about 3.26.
				if (Height > 0)
				{
					return (float) Width/Height;
				}
				return 0;
			} 
		}

		public bool FoundLeftAndRightBorders
		{
			get
			{
				// True only when at least one left flag and at least one right flag are set;
				// FoundLeftBorder with BinaryRightBorder gives true, while FoundLeftBorder alone
				// gives false.
				return (BorderType & (BorderType.FoundLeftBorder | BorderType.BinaryLeftBorder)) != 0
					&& (BorderType & (BorderType.FoundRightBorder | BorderType.BinaryRightBorder)) != 0;
			}
		}

		public CustomFieldsDictionary CustomFieldsDictionary
		{
			// Returns the same instance every time, so callers change the plate's custom fields
			// directly through it.
			get { return m_customFieldsDictionary; }
		}

		public PlateImageParameters PlateImageParameters { get; set; }

		public Point[] PlateImageCornersInSourceImage
		{
			get
			{
				// Without image parameters there are no corners; otherwise they come from the
				// sloped rectangle's ToClockwiseCorners.
				if (PlateImageParameters == null)
				{
					return null;
				}
				RectangleWithSlope rectangleWithSlope = PlateImageParameters.RectangleWithSlope;
				return rectangleWithSlope.ToClockwiseCorners();
			}
		}

        public RectangleF WholePlatePhysicalRectangle
        {
	        get 
	        {
		        // Centres the physical size on the origin: a 520 × 110 plate gives X -260, Y -55,
		        // width 520, height 110.
		        return new RectangleF(new PointF(-.5f*WholePlatePhysicalSize.Width, -.5f*WholePlatePhysicalSize.Height), 
					WholePlatePhysicalSize);
	        }
        }
		/// <summary>
		/// Returns a base PlateInfo built by the copy constructor, so a subclass must override it
		/// to keep its own type and fields.
		/// </summary>
		public virtual PlateInfo Clone()
		{
			return new PlateInfo(this);
		}

		/// <summary>
		/// Overwrites this object, TimeStamp included; a null source resets it the way Update does.
		/// </summary>
		public virtual void Copy(PlateInfo pPlateInfo)
		{
			Update(pPlateInfo);
		}
	}
}
