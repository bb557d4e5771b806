/*
 * Keeps one process-wide XML document for a settings file whose root element is AppConfig, and
 * reads and writes values by XPath relative to that root. The static constructor loads the file
 * from the path that HardwareAbstractionFactory supplies, and setting Filename or calling Reload
 * replaces the document. Every read and write holds the same lock, and every write saves the whole
 * document back to Filename. A missing file leaves an empty document, so reads return empty
 * results until values are set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using QualaZo.Common.Utilities.XmlSerialization;
using Sharp.Hal.Emulator;

// ReSharper disable once CheckNamespace
namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities
{
	public class AppConfigManagerCustom
	{
		private static readonly object DocSyncRoot = new object();

		private const string MainTag = "AppConfig";
		private static XmlDocument s_doc;
		/// <summary>
		/// Static field initialisers run before the static constructor, so this path is already set
		/// when Load first reads it.
		/// </summary>
		private static string s_filename = HardwareAbstractionFactory.Current.Files.PlateReaderCustomConfigPath;

		static AppConfigManagerCustom()
		{
			Load();
		}

		public static string Filename
		{
			get { return s_filename; }
			set
			{
				s_filename = value;
				Load();
			}
		}

		public static string[] GetSectionArrayValues(string path)
		{
			lock (DocSyncRoot)
			{
				// A path of "Camera/Name" becomes "/AppConfig/Camera/Name". InnerXml is returned,
				// so any child markup comes back as raw text.
				path = String.Format("/{0}/{1}", MainTag, path);

				XmlNodeList sectionNodes = s_doc.SelectNodes(path);
				if (sectionNodes == null)
				{
					return new string[] { };
				}

				if (sectionNodes.Count == 0)
				{
					return new string[] { };
				}

				var values = new string[sectionNodes.Count];
				int index = 0;
				foreach (XmlNode sectionNode in sectionNodes)
				{
					values[index] = sectionNode.InnerXml;
					index++;
				}

				return values;
			}
		}

		public static String GetSectionValue(string path)
		{
			lock (DocSyncRoot)
			{
				path = String.Format("/{0}/{1}", MainTag, path);

				XmlNodeList sectionNodes = s_doc.SelectNodes(path);
				if (sectionNodes == null)
				{
					return String.Empty;
				}

				if (sectionNodes.Count == 0)
				{
					return String.Empty;
				}

				return sectionNodes[0].InnerXml;
			}
		}

		public static void Initialize(Dictionary<string, string> initialValues)
		{
			lock (DocSyncRoot)
			{
				// This only seeds a file that does not yet exist. Each value goes through
				// SetSectionValue, which saves after every key, and the document is then saved
				// once more.
				if (File.Exists(Filename))
				{
					return;
				}

				foreach (string key in initialValues.Keys)
				{
					SetSectionValue(key, initialValues[key]);
				}

				s_doc.SaveAndFlush(Filename);
			}
		}

		public static void Reload()
		{
			Load();
		}

		public static void SetSectionArrayValues(string path, string[] values)
		{
			lock (DocSyncRoot)
			{
				string xpath = String.Format("/{0}/{1}", MainTag, path);
				XmlNodeList sectionNodes = s_doc.SelectNodes(xpath);
				if (sectionNodes == null)
				{
					return;
				}

				XmlNodeList mainNodes = s_doc.SelectNodes(String.Format("/{0}", MainTag));
				XmlElement availableNode;
				if (mainNodes == null || mainNodes.Count == 0)
				{
					availableNode = XmlUtility.GetHeader(s_doc, MainTag);
				}
				else
				{
					availableNode = (XmlElement)mainNodes[0];
				}

				if (availableNode != null)
				{
					// The path must name direct children of the root, because RemoveChild accepts
					// only the root's own children. The old nodes are removed before the new
					// values are appended.
					for (int i = 0; i < sectionNodes.Count; i++)
					{
						availableNode.RemoveChild(sectionNodes[i]);
					}

					foreach (var value in values)
					{
						XmlUtility.CreateElementAndSetValue(s_doc, availableNode, path, value);
					}
				}

				s_doc.SaveAndFlush(Filename);
			}
		}

		public static void SetSectionValue(string path, string value)
		{
			lock (DocSyncRoot)
			{
				string xpath = String.Format("/{0}/{1}", MainTag, path);
				XmlNodeList sectionNodes = s_doc.SelectNodes(xpath);
				if (sectionNodes == null)
				{
					return;
				}

				if (sectionNodes.Count == 0)
				{
					XmlNodeList mainNodes = s_doc.SelectNodes(String.Format("/{0}", MainTag));
					XmlElement availableNode;
					if (mainNodes == null || mainNodes.Count == 0)
					{
						availableNode = XmlUtility.GetHeader(s_doc, MainTag);
					}
					else
					{
						availableNode = (XmlElement)mainNodes[0];
					}

					if (availableNode != null)
					{
						XmlUtility.CreateElementAndSetValue(s_doc, availableNode, path, value);
					}
				}
				else
				{
					// When several nodes match, only the first is overwritten.
					sectionNodes[0].InnerXml = value;
				}

				s_doc.SaveAndFlush(Filename);
			}
		}

		public static void SetSectionValue<T>(string path, T value)
		{
			// The value must not be null, because ToString is called on it.
			SetSectionValue(path, value.ToString());
		}

		private static void Load()
		{
			lock (DocSyncRoot)
			{
				// XmlResolver is null, so external resources that the file refers to are not
				// fetched while loading.
				s_doc = new XmlDocument { XmlResolver = null };
				if (File.Exists(Filename))
				{
					s_doc.Load(Filename);
				}
			}
		}
	}
}
