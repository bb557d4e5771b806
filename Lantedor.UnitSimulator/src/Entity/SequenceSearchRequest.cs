/*
 * Parses a SequenceSearchRequest XML body into the filters Storage uses for a search: an optional
 * set of video input numbers, an optional UTC start/end window and an optional page size. The
 * VideoInputNum element and both TimeSpan elements must be present, though they may be empty. An
 * empty value leaves the matching property null, and the search treats null as no filter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Lantedor.UnitSimulator.Entity
{
	public class SequenceSearchRequest
	{
		public DateTime? EndTime { get; set; }
		public int? MaxResults { get; set; }
		public DateTime? StartTime { get; set; }
		public HashSet<int> VideoInputNum { get; set; }

		public void Load(string xml)
		{
			var xd = new XmlDocument();
			xd.LoadXml(xml);

			var vidInputNode = xd.SelectSingleNode("/SequenceSearchRequest/VideoInputNum");
			var timeNodeStart = xd.SelectSingleNode("/SequenceSearchRequest/TimeSpan/StartTime");
			var timeNodeEnd = xd.SelectSingleNode("/SequenceSearchRequest/TimeSpan/EndTime");
			var maxResultsNode = xd.SelectSingleNode("/SequenceSearchRequest/MaxResults");

			// A comma-separated value such as "1,3,3" becomes the set {1, 3}. A non-numeric entry
			// makes int.Parse throw.
			var VideoInputNums = vidInputNode.InnerText;
			if (!string.IsNullOrEmpty(VideoInputNums))
			{
				VideoInputNum = new HashSet<int>();
				var splitedstr = VideoInputNums.Split(',');
				splitedstr.ForEach(i =>
				{
					VideoInputNum.Add(int.Parse(i));
				});
			}

			if (!String.IsNullOrEmpty(timeNodeStart.InnerText))
			{
				//Support of both time format
				try
				{
					// The first pattern takes a trailing Z and the second takes none. With
					// AssumeUniversal and AdjustToUniversal, both give a UTC value. A failed parse
					// is rethrown with the format message and the cause as the inner exception.
					var formats = new string[] { "yyyy-MM-ddTHH:mm:ss.fffZ", "yyyy-MM-ddTHH:mm:ss.fff" };
					// Given Time is considered to be UTC
					StartTime = DateTime.ParseExact(timeNodeStart.InnerText, formats, CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).ToUniversalTime();
				}
				catch (Exception e)
				{
					throw new Exception("SequenceSearchRequest invalid : Time Format", e);
				}
			}

			if (!String.IsNullOrEmpty(timeNodeEnd.InnerText))
			{
				//Support of both time format
				try
				{
					var formats = new string[] { "yyyy-MM-ddTHH:mm:ss.fffZ", "yyyy-MM-ddTHH:mm:ss.fff" };
					// Given Time is considered to be UTC
					EndTime = DateTime.ParseExact(timeNodeEnd.InnerText, formats, CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).ToUniversalTime();
				}
				catch (Exception e)
				{
					throw new Exception("SequenceSearchRequest invalid : Time Format", e);
				}
			}

			if (maxResultsNode != null && !String.IsNullOrEmpty(maxResultsNode.InnerText))
			{
				MaxResults = Int32.Parse(maxResultsNode.InnerText);
			}
		}
	}
}
