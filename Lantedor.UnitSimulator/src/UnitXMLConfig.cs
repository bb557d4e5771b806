/*
 * Wraps a unit's XML configuration and answers dotted-path queries against it. FindNode walks a
 * path such as "VideoInput.1.H264.2.Rtsp.Port" one segment at a time, starting from the document's
 * second top-level node, matches element names case-insensitively and maps numeric segments to
 * underscore-prefixed elements ("1" to "_1"). GetValue returns the found element's text, or null
 * when any segment is missing; the typed helpers parse that text and fall back to a caller
 * default, and the named getters only build a path and pick a default. SetValue rewrites the text
 * of an existing leaf in memory, and ToString and GetXMLDocument expose the current document.
 */
using Lantedor.UnitSimulator;
using Lantedor.UnitSimulator.Utilities;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Xml;

namespace Lantedor.UnitSimulator
{
    public class UnitXMLConfig
    {
        /// <summary>
        /// AddNodeToAnswer stops climbing at an element with this name, so the names it builds are
        /// relative to that element.
        /// </summary>
        protected const string StrNodeToIgnore = "param";
        private readonly XmlDocument m_unitConfig;

        public UnitXMLConfig(string xmlConfigData)
        {
            m_unitConfig = new XmlDocument();
            // LoadXml throws XmlException on malformed input, so an instance always holds a parsed
            // document.
            m_unitConfig.LoadXml(xmlConfigData);
        }

        public override string ToString()
        {
            string result;
            using (var stringWriter = new StringWriter())
            using (var xmlTextWriter = new XmlTextWriter(stringWriter))
            {
                // Writes the live document, so values changed by SetValue appear in the output.
                m_unitConfig.WriteTo(xmlTextWriter);
                result = stringWriter.ToString();
            }
            return result;
        }

        public int GetAudioInputCount()
        {
            // Entity counts default to 0 when the node is missing or not numeric, so loops over
            // the entities run zero times.
            return GetIntValue("AudioInput.Capabilities.EntityCount", 0);
        }

        public int GetAudioOutputCount()
        {
            return GetIntValue("AudioOutput.Capabilities.EntityCount", 0);
        }

        public bool GetBooleanValue(string nodeName, bool defaultValue)
        {
            // bool.TryParse accepts only "true" or "false", in any case and with surrounding
            // whitespace; "1", "yes" or a missing node yield defaultValue.
            if (!bool.TryParse(GetValue(nodeName), out bool value))
            {
                return defaultValue;
            }

            return value;
        }

        public uint GetStorageDeviceNum(int videoInputNumber)
        {
            // Example: videoInputNumber 2 reads VideoInput.2.Storage.DeviceNum, which FindNode
            // resolves through elements VideoInput, _2, Storage and DeviceNum.
            return GetUIntValue(string.Format("VideoInput.{0}.Storage.DeviceNum", videoInputNumber), 0);
        }

        public int GetBrightness(int videoInputNumber)
        {
            return GetIntValue(string.Format("VideoInput.{0}.Brightness", videoInputNumber), 0);
        }

        public int GetContrast(int videoInputNumber)
        {
            return GetIntValue(string.Format("VideoInput.{0}.Contrast", videoInputNumber), 0);
        }

        public int GetHue(int videoInputNumber)
        {
            return GetIntValue(string.Format("VideoInput.{0}.Hue", videoInputNumber), 0);
        }

        public int GetSaturation(int videoInputNumber)
        {
            return GetIntValue(string.Format("VideoInput.{0}.Saturation", videoInputNumber), 0);
        }

        public string[] GetCodecList(int videoInputNumber)
        {
            var codecList = GetValue(string.Format("VideoInput.{0}.Capabilities.CodecList", videoInputNumber), null);
            // Splits on commas without trimming, so "H264, MJPEG" gives "H264" and " MJPEG"; a
            // missing node gives an empty array, while an empty element gives one empty string.
            return codecList?.Split(new[] {','}) ?? new string[0];
        }

        public string GetAudioCodec(int audioInputNumber)
        {
            // Returns null when the node is missing, since this overload has no default.
            return GetValue(string.Format("AudioInput.{0}.Codec", audioInputNumber));
        }

        public string[] GetConnectionTypeList(int videoInputNumber, string codec)
        {
            // codec is a path segment of its own: (1, "H264") reads
            // VideoInput.1.H264.Capabilities.ConnectionTypeList.
            var connectionTypeList =
                GetValue(
                    string.Format("VideoInput.{0}.{1}.Capabilities.ConnectionTypeList", videoInputNumber, codec), null);

            return connectionTypeList?.Split(new[] {','}) ?? new string[0];
        }

        public bool GetDHCP()
        {
            return GetBooleanValue("Network.1.Dhcp", false);
        }

        public string GetFirmwareVersion()
        {
            return GetValue("General.FirmwareVersion", string.Empty);
        }

        public string GetFrameRate(int videoInputNumber, int videoStreamNumber, string codec)
        {
            // The path order is input, codec, stream although the parameters come as input,
            // stream, codec: (1, 2, "H264") reads VideoInput.1.H264.2.FrameRate.
            var result = GetValue(string.Format("VideoInput.{0}.{1}.{2}.FrameRate", videoInputNumber, codec, videoStreamNumber), "");
            return result;
        }

        public string GetGopSize(int videoInputNumber, int videoStreamNumber, string codec)
        {
            return GetValue(string.Format("VideoInput.{0}.{1}.{2}.GopSize", videoInputNumber, codec, videoStreamNumber), "");
        }

        public bool GetUseOriginalRtpTimeStamp(int videoInputNumber, string codec, uint videoStreamNumber)
        {
            // Here codec comes before the stream number in the signature, unlike GetFrameRate, but
            // the path has the same shape.
            var result = GetBooleanValue(string.Format("VideoInput.{0}.{1}.{2}.UseOriginalRTPTimeStamps", videoInputNumber, codec, videoStreamNumber), false);
            return result;
        }

        public string GetConfigUrl()
        {
            return GetValue("General.ConfigUrl", string.Empty);
        }

        public string GetHttpPort()
        {
            return GetValue("Network.Services.Http.Port", "");
        }

        public bool GetHttpsSupported()
        {
            return GetBooleanValue("Network.Services.Http.HttpsSupported", false);
        }

        public int GetInputPinsCount()
        {
            return GetIntValue("InputPin.Capabilities.EntityCount", 0);
        }

        public int GetIntValue(string nodeName, int defaultValue)
        {
            // A missing node gives null, which TryParse rejects, so absent text, "7.5" and
            // "3000000000" all return defaultValue.
            if (!int.TryParse(GetValue(nodeName), out int value))
            {
                return defaultValue;
            }

            return value;
        }

        public string GetMAC()
        {
            // This resolves to the same element as the "Network.1.MacAddress" path the discovery
            // reply reads, because FindNode compares names case-insensitively.
            return GetValue("Network.1.MACAddress", "");
        }

        public string GetHostname()
        {
            return GetValue("Network.Hostname", "");
        }

        public string GetCompanyName()
        {
            return GetValue("General.Brand.CompanyName", string.Empty);
        }

        public string GetModel()
        {
            return GetValue("General.Brand.ModelName", string.Empty);
        }

        public uint GetMotionOffThreshold(int videoInputNumber, int roi)
        {
            return GetUIntValue(string.Format("VideoInput.{0}.Motion.ROI.{1}.MotionOffThreshold", videoInputNumber, roi), 0);
        }

        public uint GetMotionOnThreshold(int videoInputNumber, int roi)
        {
            return GetUIntValue(string.Format("VideoInput.{0}.Motion.ROI.{1}.MotionOnThreshold", videoInputNumber, roi), 0);
        }

        public bool GetMotionSupported(int videoInputNumber)
        {
            return GetBooleanValue(string.Format("VideoInput.{0}.Motion.Capabilities.MotionSupported", videoInputNumber), false);
        }

        public int GetOutputPinsCount()
        {
            return GetIntValue("OutputPin.Capabilities.EntityCount", 0);
        }

        public int GetPTZCount()
        {
            return GetIntValue("PTZ.Capabilities.EntityCount", 0);
        }

        public string GetPTZPositionMode(int ptzNumber)
        {
            return GetValue(string.Format("PTZ.{0}.Capabilities.Position.Mode", ptzNumber), "");
        }

        public uint GetRoiCount(int videoInputNumber)
        {
            return GetUIntValue(string.Format("VideoInput.{0}.Motion.Capabilities.RoiCount", videoInputNumber), 0);
        }

        public bool GetRoiEnabled(int videoInputNumber, int roi)
        {
            return GetBooleanValue(string.Format("VideoInput.{0}.Motion.ROI.{1}.Enabled", videoInputNumber, roi), false);
        }

        public string GetRtspAbsolutePath(int videoInputNumber, string codec, uint videoStreamNumber)
        {
            return GetValue(string.Format("VideoInput.{0}.{1}.{2}.Rtsp.AbsolutePath", videoInputNumber, codec, videoStreamNumber));
        }

        public string GetAudioRtspAbsolutePath(int audioInputNumber)
        {
            return GetValue(string.Format("AudioInput.{0}.Rtsp.AbsolutePath", audioInputNumber));
        }

        public string GetSerialPortLocalPort(int serialPortNumber)
        {
            return GetValue(string.Format("SerialPort.{0}.LocalPort", serialPortNumber));
        }

        public List<ushort> GetSerialPortTcpPorts()
        {
            var result = new List<ushort>();
            // Reads SerialPort.1.Port through SerialPort.N.Port, N being the entity count; a count
            // of 0 or a missing count gives an empty list.
            var entityCount = GetUIntValue("SerialPort.Capabilities.EntityCount", 0);
            for (uint entityNumber = 1; entityNumber <= entityCount; entityNumber++)
            {
                // A missing or out-of-range port adds 0 to the list rather than being skipped, so
                // indexes stay aligned with entity numbers.
                var port = GetUInt16Value(string.Format("SerialPort.{0}.Port", entityNumber), 0);
                result.Add(port);
            }
            return result;
        }

        public int GetSerialPortSpeed(int serialPortNumber)
        {
            // The default of 9600, like the 8 data bits below, applies when the node is missing or
            // not an integer.
            return GetIntValue(string.Format("SerialPort.{0}.Speed", serialPortNumber), 9600);
        }

        public int GetSerialPortDataBits(int serialPortNumber)
        {
            return GetIntValue(string.Format("SerialPort.{0}.DataBits", serialPortNumber), 8);
        }

        public StopBits GetSerialPortStopBits(int serialPortNumber)
        {
            var stopbits = GetIntValue(string.Format("SerialPort.{0}.StopBits", serialPortNumber), 1);
            // Only 0 and 2 map to None and Two; 1, any other integer and a missing value all reach
            // One through the shared default label.
            switch (stopbits)
            {
                case 0:
                    return StopBits.None;
                default:
                case 1:
                    return StopBits.One;
                case 2:
                    return StopBits.Two;
            }
        }

        public Parity GetSerialPortParity(int serialPortNumber)
        {
            // Parses the text as a Parity name, ignoring case, so "even" gives Parity.Even; a
            // missing node parses "None", and text that is neither a Parity name nor a number
            // makes Enum.Parse throw ArgumentException.
            return (Parity) System.Enum.Parse(typeof(Parity), GetValue(string.Format("SerialPort.{0}.Parity", serialPortNumber), Parity.None.ToString()), true);
        }

        public string GetStorageCodec(int videoInputNumber)
        {
            return GetValue(string.Format("Storage.{0}.Capabilities.Codec", videoInputNumber));
        }

        public string GetStorageFile(int videoInputNumber, string codec)
        {
            // codec is appended to the format string before formatting: (1, "H264") reads
            // Storage.1.Capabilities.VideoFileH264, so the codec is part of the element name, not
            // a segment.
            return GetValue(string.Format("Storage.{0}.Capabilities.VideoFile" + codec, videoInputNumber));
        }

        public int GetStorageSequenceCount(int videoInputNumber)
        {
            // Storage paths start from a Storage.N element, not from VideoInput, though they are
            // indexed by video input number.
            return GetIntValue(string.Format("Storage.{0}.SequenceList.SequenceCount", videoInputNumber), 0);
        }

        public string GetStorageSequenceEndTime(int videoInputNumber, int sequenceNumber)
        {
            return GetValue(string.Format("Storage.{0}.SequenceList.{1}.EndTime", videoInputNumber, sequenceNumber));
        }

        public string GetStorageSequenceStartTime(int videoInputNumber, int sequenceNumber)
        {
            return GetValue(string.Format("Storage.{0}.SequenceList.{1}.StartTime", videoInputNumber, sequenceNumber));
        }

        public string GetStorageCustomRtspQueryMethod(int videoInputNumber, int sequenceNumber)
        {
            return GetValue(string.Format("Storage.{0}.SequenceList.{1}.RtspMethod", videoInputNumber, sequenceNumber));
        }

        public string GetStorageCustomRtspQueryParams(int videoInputNumber, int sequenceNumber)
        {
            return GetValue(string.Format("Storage.{0}.SequenceList.{1}.RtspParams", videoInputNumber, sequenceNumber));
        }

        public bool GetStorageSupported()
        {
            return GetBooleanValue("Storage.Capabilities.StorageSupported", false);
        }

        public bool GetStorageRecordingControlSupported()
        {
            // Unlike the other capability flags, recording control counts as supported when the
            // node is missing.
            return GetBooleanValue("Storage.Capabilities.RecordingControlSupported", true);
        }

        public uint GetStorageDevicesCount()
        {
            return GetUIntValue("Storage.Device.Capabilities.EntityCount", 0);
        }

        public uint GetStreamCount(int videoInputNumber, string codec)
        {
            return GetUIntValue(string.Format("VideoInput.{0}.{1}.Capabilities.StreamCount", videoInputNumber, codec), 0);
        }

        public ushort GetStreamRtspPort(int videoInputNumber, string codec, uint videoStreamNumber)
        {
            // Defaults to 1024 when the node is missing or outside 0 to 65535; the audio port
            // below defaults to 1224.
            return GetUInt16Value(string.Format("VideoInput.{0}.{1}.{2}.Rtsp.Port", videoInputNumber, codec, videoStreamNumber), 1024);
        }

        public ushort GetAudioRtspPort(int audioInputNumber)
        {
            return GetUInt16Value(string.Format("AudioInput.{0}.Rtsp.Port", audioInputNumber), 1224);
        }

        public ushort GetUInt16Value(string nodeName, ushort defaultValue)
        {
            // A negative number or one above 65535 fails ushort.TryParse and returns defaultValue.
            if (!ushort.TryParse(GetValue(nodeName), out ushort value))
            {
                return defaultValue;
            }

            return value;
        }

        public uint GetUIntValue(string nodeName, uint defaultValue)
        {
            // Negative text such as "-1" fails uint.TryParse and gives defaultValue, not a wrapped
            // value.
            if (!uint.TryParse(GetValue(nodeName), out uint value))
            {
                return defaultValue;
            }

            return value;
        }

        public string GetValue(string nodeName)
        {
            return GetValue(nodeName, false);
        }

        public string GetValue(string nodeName, bool answerPair)
        {
            string answer = null;
            // The search starts at the document's second top-level node, so the config text needs
            // one node, such as an XML declaration, before the root element; the root's own name
            // is not part of any path.
            var node = FindNode(nodeName, m_unitConfig.ChildNodes[1]);
            if (node != null)
            {
                // With answerPair false this is the leaf's text, or an empty string for an element
                // that has child elements.
                answer = AddNodeToAnswer(node, answerPair);
            }

            return answer;
        }

        public string GetValue(string nodeName, string defaultValue)
        {
            var value = GetValue(nodeName, false);
            // Only a missing node gets defaultValue; an empty element still returns an empty
            // string.
            return value ?? defaultValue;
        }

        public string GetVideoFile(string codec)
        {
            // codec is appended to the last segment: "H264" reads
            // VideoInput.Capabilities.VideoPathH264.
            return GetValue("VideoInput.Capabilities.VideoPath" + codec, "");
        }

        public string GetJpegFolder()
        {
            // Same path family as GetVideoFile with a fixed suffix, but returns null when the node
            // is missing.
            return GetValue("VideoInput.Capabilities.VideoPathjpegFolder");
        }

        public string GetAudioFile(string codec)
        {
            return GetValue("AudioInput.Capabilities.AudioPath" + codec, "");
        }

        public int GetVideoInputCount()
        {
            return GetIntValue("VideoInput.Capabilities.EntityCount", 0);
        }

        public int GetVideoOutputCount()
        {
            return GetIntValue("VideoOutput.Capabilities.EntityCount", 0);
        }

        public bool SetValue(ParameterPair pair)
        {
            var result = false;
            // Uses the same path rules as GetValue; a missing node returns false and nothing is
            // created.
            var node = FindNode(pair.Parameter, m_unitConfig.ChildNodes[1]);
            if (node != null)
            {
                var child = node.FirstChild;
                // Only an element whose first child is text can be set; an empty element has no
                // child and an element with child elements starts with an element node, so both
                // return false.
                if (child != null && child.NodeType == XmlNodeType.Text)
                {
                    child.Value = pair.Value;
                    result = true;
                }
            }

            return result;
        }

        public XmlDocument GetXMLDocument()
        {
            // Returns the live document, not a copy; edits made through it are seen by every
            // getter.
            return m_unitConfig;
        }

        protected static string AddNodeToAnswer(XmlNode answerNode, bool answerPair)
        {
            var answer = "";
            var childNode = answerNode;
            // Complex means the node has children and the first of them is not a text node.
            var isComplexNode = (childNode.ChildNodes.Count > 0) && (childNode.FirstChild.Name != "#text");
            if (answerPair == true)
            {
                var name = "";
                if (isComplexNode)
                {
                    var sb = new StringBuilder();
                    foreach (XmlNode child in childNode.ChildNodes)
                    {
                        var childAnswer = AddNodeToAnswer(child, true);
                        if (!string.IsNullOrEmpty(childAnswer))
                        {
                            sb.AppendLine(childAnswer);
                        }
                    }
                    answer = sb.ToString();
                }
                else
                {
                    // Climbs from the leaf toward the root, prepending each name, until it reaches
                    // the element named by StrNodeToIgnore or runs out of parents; an underscore
                    // name followed by a digit loses its underscore, undoing FindNode's prefix.
                    // Example: a Brightness leaf under that element, VideoInput and _1 gives
                    // "VideoInput.1.Brightness=" followed by its text.
                    while (childNode != null && childNode.Name != null && (childNode.Name != StrNodeToIgnore))
                    {
                        if ((childNode.Name[0] == '_') && char.IsDigit(childNode.Name[1]))
                        {
                            name = childNode.Name.Substring(1) + ((name.Length > 0) ? "." + name : "");
                        }
                        else
                        {
                            name = childNode.Name + ((name.Length > 0) ? "." + name : "");
                        }

                        childNode = childNode.ParentNode;
                    }
                    answer = answer + name + "=";
                }
            }
            // A complex node adds no text of its own; its content is in the child lines gathered
            // above.
            if (!isComplexNode)
            {
                answer += answerNode.InnerText;
            }

            // Removes the newline AppendLine leaves after the last child line, along with any line
            // breaks at either end of the text.
            return answer.Trim('\r', '\n');
        }

        protected XmlNode FindNode(string param, XmlNode x)
        {
            XmlNode answer = null;
            // Consumes one segment per call: "VideoInput.1.Brightness" looks for VideoInput here,
            // then recurses with "1.Brightness" under the match.
            var dot = param.IndexOf('.');
            string nextStep;
            string next = null;
            if (dot >= 0)
            {
                nextStep = param.Substring(0, dot);
                next = param.Substring(dot + 1, param.Length - (dot + 1));
            }
            else
            {
                nextStep = param;
            }

            // Numeric segments are matched against underscore-prefixed names; every segment must
            // be non-empty, since its first character is read.
            if (char.IsDigit(nextStep[0]))
            {
                nextStep = "_" + nextStep;
            }

            var nodes = x.ChildNodes;
            foreach (XmlNode node in nodes)
            {
                // Only element nodes count, names are compared in upper case and the first match
                // is followed; a later sibling with the same name is never searched, and a dead
                // end returns null.
                if ((node.NodeType == XmlNodeType.Element) &&
                    (node.Name.ToUpper() == nextStep.ToUpper()))
                {
                    answer = (next != null) ? FindNode(next, node) : node;
                    break;
                }
            }

            return answer;
        }

        public string[] GetResolutionList(int videoInputNumber, string codec, int streamNumber)
        {
            var resListString = GetValue(string.Format("VideoInput.{0}.{1}.{2}.Capabilities.ResolutionList", videoInputNumber, codec, streamNumber), "");
            // A missing node gives "", which Split turns into an array holding one empty string,
            // not the empty array GetCodecList returns.
            var listOfResolution = resListString.Split(',');
            return listOfResolution;
        }

        public int GetMinBitrate(int videoInputNumber, string codec, int streamNumber)
        {
            // Bitrate values and limits default to 0 when the node is missing or not an integer.
            return GetIntValue(string.Format("VideoInput.{0}.{1}.{2}.Capabilities.MinBitrate", videoInputNumber, codec, streamNumber), 0);
        }

        public int GetMaxBitrate(int videoInputNumber, string codec, int streamNumber)
        {
            return GetIntValue(string.Format("VideoInput.{0}.{1}.{2}.Capabilities.MaxBitrate", videoInputNumber, codec, streamNumber), 0);
        }

        public int GetBitrate(int videoInputNumber, string codec, int streamNumber)
        {
            return GetIntValue(string.Format("VideoInput.{0}.{1}.{2}.Bitrate", videoInputNumber, codec, streamNumber), 0);
        }

        public bool IsIdentifySupported()
        {
            return GetBooleanValue("General.Capabilities.IdentifySupported", false);
        }

        public bool IsRebootSupported()
        {
            return GetBooleanValue("General.Capabilities.RebootSupported", false);
        }

        public string GetCurrentGateway()
        {
            return GetValue("Network.1.CurrentDefaultGateway", string.Empty);
        }

        public string GetCurrentIPAddress()
        {
            // The same element the discovery reply reports as IpAddress, here with an empty-string
            // default instead of null.
            return GetValue("Network.1.CurrentIpAddress", string.Empty);
        }

        public string GetCurrentSubnetMask()
        {
            return GetValue("Network.1.CurrentSubnetMask", string.Empty);
        }

        public uint GetPTZVideoInputId(int ptzNumber)
        {
            return GetUIntValue(string.Format("PTZ.{0}.VideoInputId", ptzNumber), 0);
        }

        public int GetPTZNumberOfAux(uint entityNumber)
        {
            // These PTZ getters take the entity number as uint while GetPTZPositionMode and
            // GetPTZVideoInputId take int; both format to the same path segment.
            return GetIntValue(string.Format("PTZ.{0}.Capabilities.AuxNumber", entityNumber), 0);
        }

        public int GetPTZNumberOfPattern(uint entityNumber)
        {
            return GetIntValue(string.Format("PTZ.{0}.Capabilities.PatternNumber", entityNumber), 0);
        }

        public int GetPTZNumberOfPreset(uint entityNumber)
        {
            return GetIntValue(string.Format("PTZ.{0}.Capabilities.PresetNumber", entityNumber), 0);
        }

        public bool GetAnalogFormatChangeSupported()
        {
            return GetBooleanValue("VideoInput.Capabilities.ChangeAnalogFormatSupported", false);
        }

        public int GetDefaultBrightness(int inputNumber)
        {
            // Default getters read an input's Capabilities subtree, while GetBrightness and its
            // siblings read the current value one level up:
            // VideoInput.1.Capabilities.DefaultBrightness versus VideoInput.1.Brightness.
            return GetIntValue(string.Format("VideoInput.{0}.Capabilities.DefaultBrightness", inputNumber), 0);
        }

        public int GetDefaultContrast(int inputNumber)
        {
            return GetIntValue(string.Format("VideoInput.{0}.Capabilities.DefaultContrast", inputNumber), 0);
        }

        public int GetDefaultHue(int inputNumber)
        {
            return GetIntValue(string.Format("VideoInput.{0}.Capabilities.DefaultHue", inputNumber), 0);
        }

        public int GetDefaultSaturation(int inputNumber)
        {
            return GetIntValue(string.Format("VideoInput.{0}.Capabilities.DefaultSaturation", inputNumber), 0);
        }

        public string GetAnalogFormat(int inputNumber)
        {
            return GetValue(string.Format("VideoInput.{0}.AnalogFormat", inputNumber), string.Empty);
        }

        public int GetAacSamplingRate(int inputNumber)
        {
            // AAC is a fixed segment: input 1 reads AudioInput.1.AAC.SamplingRate whatever codec
            // GetAudioCodec reports.
            return GetIntValue(string.Format("AudioInput.{0}.AAC.SamplingRate", inputNumber), 0);
        }

        public int GetAacBitRate(int inputNumber)
        {
            return GetIntValue(string.Format("AudioInput.{0}.AAC.BitRate", inputNumber), 0);
        }

        public bool GetAudioUseOriginalTimestamp(int inputNumber)
        {
            return GetBooleanValue(string.Format("AudioInput.{0}.AAC.UseOriginalRTPTimeStamps", inputNumber), false);
        }

        public int GetAudioGain(int inputNumber)
        {
            return GetIntValue(string.Format("AudioInput.{0}.Gain", inputNumber), 0);
        }

        public string GetAudioSupportedInputType(int inputNumber)
        {
            // Returned as raw text and not split into a list, unlike GetCodecList; the codec list
            // below is handled the same way.
            return GetValue(string.Format("AudioInput.{0}.Capabilities.InputTypeList", inputNumber), string.Empty);
        }

        public string GetSupportedAudioCodec(int inputNumber)
        {
            return GetValue(string.Format("AudioInput.{0}.Capabilities.CodecList", inputNumber), string.Empty);
        }

        public string GetAudioInputType(int inputNumber)
        {
            return GetValue(string.Format("AudioInput.{0}.InputType", inputNumber), string.Empty);
        }
    }
}
