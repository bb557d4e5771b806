using System;
using System.Runtime.Serialization;
using System.Xml;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Messaging.Serialization;

namespace Lantedor.Updater.Shared.Messaging.Service
{
	/// <summary>
	/// Event message to notify of a status change
	/// </summary>
	[Serializable]
	[MessageType(Id = 8199)]
	public sealed class SharpStatusNotification : MobileSharpMessage
	{
		#region Construction

		/// <summary>
		/// Constructor
		/// </summary>
		public SharpStatusNotification()
		{
			Status = Status.NotAvailable;
			Failure = Failure.None;
			Timestamp = DateTime.UtcNow;
		}

		#endregion

		#region Properties

		public override bool CanBeOffline
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Gets or sets the failure
		/// </summary>
		public Failure Failure { get; set; }

		/// <summary>
		/// Gets or sets the host
		/// </summary>
		public Host Host { get; set; }

		/// <summary>
		/// Gets or sets the manifest metadata
		/// </summary>
		public ManifestMetadata Manifest { get; set; }

		/// <summary>
		/// Gets or sets the status
		/// </summary>
		public Status Status { get; set; }

		#endregion

		#region IXmlSerializable Overrides

		/// <summary>
		/// Loads the object from an xml stream
		/// </summary>
		/// <param name="xmlReader">Source xml stream</param>
		/// <exception cref="SerializationException">If the xml stream is missing some parameters</exception>
		public override void ReadXml(XmlReader xmlReader)
		{
			var status = xmlReader.GetAttribute("Status");
			var failure = xmlReader.GetAttribute("Failure");
			if (string.IsNullOrEmpty(status) || string.IsNullOrEmpty(failure))
			{
				throw new SerializationException("SharpStatusNotification node does not have attributes.");
			}

			Status = (Status)Enum.Parse(typeof(Status), status);
			Failure = (Failure)Enum.Parse(typeof(Failure), failure);

			base.ReadXml(xmlReader);

			xmlReader.Read();
			Host = XmlMessageSerializers.ReadXmlHost(xmlReader);
			Manifest = XmlMessageSerializers.ReadXmlManifestMetadata(xmlReader);
		}

		/// <summary>
		/// Writes the object to an xml stream
		/// </summary>
		/// <param name="xmlWriter">Destination xml stream</param>
		public override void WriteXml(XmlWriter xmlWriter)
		{
			xmlWriter.WriteAttributeString("Failure", Enum.GetName(typeof(Failure), Failure));
			xmlWriter.WriteAttributeString("Status", Enum.GetName(typeof(Status), Status));

			base.WriteXml(xmlWriter);

			XmlMessageSerializers.WriteXmlHost(xmlWriter, Host);
			XmlMessageSerializers.WriteXmlManifestMetadata(xmlWriter, Manifest);
		}

		#endregion
	}
}
