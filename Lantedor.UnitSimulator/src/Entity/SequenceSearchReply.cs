/*
 * Serializes a page of storage search results to XML. The SequenceSearchReply root holds the
 * session id, a lowercase true/false MoreResults flag and one Sequence element per
 * StorageSequence, with start and end times nested under TimeSpan in the storage protocol format.
 * Storage fills all three properties and then calls Save.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Utilities;

namespace Lantedor.UnitSimulator.Entity
{
	public class SequenceSearchReply
	{
		public bool MoreResults { get; set; }
		public string SearchSessionId { get; set; }

		public List<StorageSequence> SequenceList { get; set; }

		/// <summary>
		/// Nodes are filled before they are attached, and the order of the AppendChild calls sets
		/// the element order in the output. InnerXml gives the markup with no XML declaration.
		/// </summary>
		public void Save(ref string xml)
		{
			XmlDocument xmlDocument = new XmlDocument();

			XmlNode root = xmlDocument.CreateElement("SequenceSearchReply");
			XmlNode searchSessionIdNode = xmlDocument.CreateElement("SearchSessionId");
			XmlNode moreResultsNode = xmlDocument.CreateElement("MoreResults");
			XmlNode sequenceListNode = xmlDocument.CreateElement("SequenceList");

			searchSessionIdNode.InnerText = SearchSessionId;
			moreResultsNode.InnerText = MoreResults ? "true" : "false";

			SaveSequenceList(ref sequenceListNode, xmlDocument);

			xmlDocument.AppendChild(root);
			root.AppendChild(searchSessionIdNode);
			root.AppendChild(moreResultsNode);
			root.AppendChild(sequenceListNode);

			xml = xmlDocument.InnerXml;
		}

		/// <summary>
		/// Appends one Sequence child to the given list node for each item in SequenceList, keeping
		/// the list's order.
		/// </summary>
		private void SaveSequenceList(ref XmlNode list, XmlDocument doc)
		{
			foreach (var item in SequenceList)
			{
				XmlNode sequence = doc.CreateElement("Sequence");
				XmlNode sequenceId = doc.CreateElement("SequenceId");
				XmlNode videoInputNum = doc.CreateElement("VideoInputNum");
				XmlNode timeSpan = doc.CreateElement("TimeSpan");
				XmlNode startTime = doc.CreateElement("StartTime");
				XmlNode endTime = doc.CreateElement("EndTime");

				sequenceId.InnerText = item.SequenceId;
				videoInputNum.InnerText = item.VideoInputNum.ToString();
				startTime.InnerText = item.StartTime.ToString(Storage.StorageProtocolDateTimeFormat);
				endTime.InnerText = item.EndTime.ToString(Storage.StorageProtocolDateTimeFormat);

				list.AppendChild(sequence);
				sequence.AppendChild(sequenceId);
				sequence.AppendChild(videoInputNum);
				sequence.AppendChild(timeSpan);
				timeSpan.AppendChild(startTime);
				timeSpan.AppendChild(endTime);

				// The Rtsp block is written only when both method and params are non-empty; if
				// either is missing, the sequence has no Rtsp element.
				if (!string.IsNullOrEmpty(item.RtspMethod) &&
					!string.IsNullOrEmpty(item.RtspParams))
				{
					XmlNode rtsp = doc.CreateElement("Rtsp");
					XmlNode rtspCmd = doc.CreateElement("RtspCommand");
					XmlNode rtspMethod = doc.CreateElement("RtspMethod");
					XmlNode rtspParams = doc.CreateElement("RtspParams");

					rtspMethod.InnerText = item.RtspMethod;
					rtspParams.InnerText = item.RtspParams;

					sequence.AppendChild(rtsp);
					rtsp.AppendChild(rtspCmd);
					rtspCmd.AppendChild(rtspMethod);
					rtspCmd.AppendChild(rtspParams);
				}
			}
		}
	}
}
