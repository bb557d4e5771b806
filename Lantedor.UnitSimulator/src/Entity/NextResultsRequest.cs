/*
 * Parses a NextResultsRequest XML body into the search session id to continue and an optional page
 * size. A missing SearchSessionId element throws, while an absent or empty MaxResults stays null.
 */
using System.Xml;

namespace Lantedor.UnitSimulator.Entity
{
	public class NextResultsRequest
	{
		public int? MaxResults { get; set; }
		public string SearchSessionId { get; set; }

		public void Load(string xml)
		{
			var xd = new XmlDocument();
			xd.LoadXml(xml);

			XmlNode sessionNode = xd.SelectSingleNode("/NextResultsRequest/SearchSessionId");
			XmlNode maxResultsNode = xd.SelectSingleNode("/NextResultsRequest/MaxResults");

			SearchSessionId = sessionNode.InnerText;

			if (maxResultsNode != null && !string.IsNullOrEmpty(maxResultsNode.InnerText))
			{
				MaxResults = int.Parse(maxResultsNode.InnerText);
			}
		}
	}
}
