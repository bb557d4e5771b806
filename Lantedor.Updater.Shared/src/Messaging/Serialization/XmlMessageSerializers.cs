/*
 * Converts the updater's entities (applications, hosts, manifests, update files, outdated-file
 * sets, target contexts and update scopes) to and from hand-built XML, and hands out cached
 * XmlSerializer instances for message types. A static constructor scans the executing assembly
 * once. It builds a type-to-id map from MessageTypeAttribute and a type-to-name map from
 * DataContractAttribute. The second map supplies the Type attribute written on polymorphic
 * Application and Host elements, and it also picks the class to create when reading them. The
 * Write methods emit element subtrees, and the Read and Process methods walk an XmlReader node by
 * node until the closing tag of their element, calling nested readers for child subtrees. Each
 * reader stops on the closing tag that ends its loop, or on an empty element it returns early on,
 * and callers carry on from that position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Entities;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Shared.Messaging.Serialization
{
    /// <summary>
    /// All state is static and is built by the static constructor. The two maps guarded by locks
    /// may be used from several threads, while the data-contract map is only written during type
    /// initialization.
    /// </summary>
    public static class XmlMessageSerializers
    {
        #region Tag name constants
        /// <summary>
        /// Element and attribute names of the wire format, compared without regard to case when
        /// reading. Several constants share one string: ApplicationTypeTagName and HostTypeTagName
        /// are both "Type", and ApplicationTypeTagName also names the type child of Metadata. Which
        /// meaning applies depends only on the element being read at that moment.
        /// </summary>
        public const string AlternateDeployerForUpgradeTagName = "AlternateDeployerForUpgrade";
        public const string ApplicationsTagName = "Applications";
        public const string ApplicationTagName = "Application";
        public const string ApplicationTypeTagName = "Type";
        public const string CameraOrientationTagName = "CameraOrientation";
        public const string CommandLineTagName = "CommandLine";
        public const string ConnectedHostsTagname = "ConnectedHosts";
        public const string DataTagName = "Data";
        public const string DiscoveryPortTagName = "DiscoveryPort";
        public const string EnforceUserTokenCheckTagName = "EnforceUserTokenCheck";
        public const string FileInfoTagName = "FileInfo";
        public const string FilesTagName = "Files";
        public const string FileTagName = "File";
        public const string HashTagName = "Hash";
        public const string HostNameTagName = "Name";
        public const string HostTagName = "Host";
        public const string HostTypeTagName = "Type";
        public const string IdTagName = "Id";
        public const string InstallationPathTagName = "InstallationPath";
        public const string IpAddressTagName = "IPAddress";
        public const string KnownSharpsTagName = "KnownSharps";
        public const string LengthTagName = "Length";
        public const string LocationTagName = "Location";
        public const string ManifestTagName = "Manifest";
        public const string MetadataTagName = "Metadata";
        public const string OrientationTagName = "Orientation";
        public const string PackageTagName = "Package";
        public const string RelativeFilePathTagName = "RelativeFilePath";
        public const string RemovableTagName = "Removable";
        public const string RequirePermissionTagName = "RequirePermission";
        public const string ServicesDependenciesTagName = "Dependencies";
        public const string SerialNumberTagName = "SerialNumber";
        public const string PatrollerEndPointTagName = "PatrollerEndPoint";
        public const string PatrollerIdTagName = "PatrollerId";
        public const string ProcessIdTagName = "ProcessId";
        public const string RoleEndPointTagName = "RoleEndPoint";
        public const string RunAsServiceTagName = "RunAsService";
        public const string SynchronizationTokenTagName = "SynchronizationToken";
        public const string UpdateScopesTagName = "UpdateScopes";
        public const string UpdateScopeTagName = "UpdateScope";
        public const string UpdateTypeTagName = "UpdateType";
        public const string VersionTagName = "Version";

        /// <summary>
        /// Names used only inside this class. DownloadStateTagName and StateTagName are both
        /// "State" but sit on different elements, OutdatedFile and TargetContext.
        /// ApplicationContextTypeTagName carries the runtime class name of a TargetContext, not a
        /// data-contract name.
        /// </summary>
        private const string ApplicationContextTypeTagName = "Type";
        private const string DownloadStateTagName = "State";
        private const string FailureTagName = "Failure";
        private const string OutdatedFilesTagName = "OutdatedFiles";
        private const string OutdatedFileTagName = "OutdatedFile";
        private const string StateTagName = "State";
        private const string TargetContextApplicationTypeTagName = "ApplicationType";
        private const string TargetContextTagName = "TargetContext";
        #endregion

        /// <summary>
        /// Maps a message class to its numeric id, filled from MessageTypeAttribute. Every access
        /// locks on the dictionary itself. Lookups in either direction are linear scans, and a type
        /// already present keeps its first id.
        /// </summary>
        private static readonly IDictionary<Type, int> Messages = new Dictionary<Type, int>();
        /// <summary>
        /// Serializer cache keyed by the type being serialized, so each type's XmlSerializer is
        /// built once and then reused; access is guarded by locking on the dictionary.
        /// </summary>
        private static readonly IDictionary<Type, XmlSerializer> Serializers = new Dictionary<Type, XmlSerializer>();

        /// <summary>
        /// Maps a data-contract class to the name written in Type attributes, in the form
        /// "namespace tail.Name". It is assigned only in the static constructor and is read
        /// afterwards without a lock by GetFullNameOf and Instanciate.
        /// </summary>
        private static Dictionary<Type, string> s_dataContractEntities;

        /// <summary>
        /// Matches a bracketed IPv6 end point such as "[fe80::1]:4500", capturing the address
        /// without brackets and the port digits; the port group may be empty.
        /// </summary>
        private static readonly Regex Ipv6DetectionRegex = new Regex(@"^\[(?<IpAddress>.*)\]\:(?<IpPort>\d*)$");

        /// <summary>
        /// Runs once, before the first member access. Both scans catch and log their own
        /// exceptions, so a failed scan leaves the maps partly filled instead of making the whole
        /// type unusable.
        /// </summary>
        static XmlMessageSerializers()
        {
            FindAndRegisterMessages();
            FindAndRegisterDataContracts();
        }

        /// <summary>
        /// Get the serializer associated with the specified message.
        /// </summary>
        /// <param name="messageHeader">Message to serialize</param>
        /// <returns>XML serializer corresponding to the message type</returns>
        public static XmlSerializer Get(MessageHeader messageHeader)
        {
            // Resolves the header's type id to a registered type, then to a cached serializer. An
            // id with no registered type gives a null type, which GetXmlSerializer turns into a
            // null result rather than an exception.
            return GetXmlSerializer(GetMessageType(messageHeader.Type));
        }

        /// <summary>
        /// Get the serializer associated with the specified type.
        /// </summary>
        /// <param name="type">The .Net type to serialize.</param>
        public static XmlSerializer Get(Type type)
        {
            // Works for any type, registered or not; the serializer is created on first request
            // and cached for later calls.
            return GetXmlSerializer(type);
        }

        public static int GetMessageId(Type type)
        {

            int value;
            lock (Messages)
            {
                // Reverse lookup of the attribute id for a type. An unregistered type yields 0,
                // the int default from FirstOrDefault, so a caller cannot tell it apart from a
                // real id of 0.
                value = Messages.Where(m => m.Key == type).Select(m => m.Value).FirstOrDefault();
            }
            return value;
        }

        public static Type GetMessageType(int typeId)
        {
            Type type;
            lock (Messages)
            {
                // Returns the first entry with this id, and null for an unknown id. If two types
                // were registered with the same id, the one the dictionary enumerates first wins.
                type = Messages.Where(m => m.Value == typeId).Select(m => m.Key).FirstOrDefault();
            }
            return type;
        }

        #region Private Methods

        private static void FindAndRegisterDataContracts()
        {
            s_dataContractEntities = new Dictionary<Type, string>();
            try
            {
                // Only classes that declare exactly one DataContractAttribute directly are taken
                // (inherit is false), so a class that only inherits the attribute is skipped.
                var classesWithDataContractAttr = from t in Assembly.GetExecutingAssembly().GetTypes()
                                                  where t.IsClass && (t.GetCustomAttributes(typeof(DataContractAttribute), false).Count() == 1)
                                                  select t;
                foreach (var type in classesWithDataContractAttr)
                {
                    var dataContractAttr =
                        type.GetCustomAttributes(typeof(DataContractAttribute), false).Select(
                            attr => attr as DataContractAttribute).First();

                    // Only the part of the contract namespace after its last slash is kept. For
                    // Namespace "a/b/Entities" and Name "Host", lastSlashIndex is 3 and
                    // Substring(4, 8) gives "Entities", so the stored name is "Entities.Host". A
                    // namespace with no slash is used whole.
                    string dataContractNamespace = dataContractAttr.Namespace;
                    int lastSlashIndex = dataContractNamespace.LastIndexOf("/", StringComparison.InvariantCultureIgnoreCase);
                    if (lastSlashIndex != -1)
                    {
                        dataContractNamespace = dataContractNamespace.Substring(lastSlashIndex + 1, dataContractNamespace.Length - lastSlashIndex - 1);
                    }

                    // This string is what WriteXmlApplication and WriteXmlHost put in the Type
                    // attribute, and what Instanciate matches when reading. Changing a contract's
                    // Name or namespace therefore changes the XML format.
                    s_dataContractEntities.Add(type, dataContractNamespace + "." + dataContractAttr.Name);
                }
            }
            // Normal exceptions should not happen, unless a serious error is encountered.
            catch (Exception e)
            {
                // Any exception ends the scan at this point. Types enumerated after the failing
                // one are not registered, and later lookups for them throw in GetFullNameOf or
                // Instanciate.
                Logger.Instance.WriteError(TraceSourceType.UpdaterService, string.Format("Unable to register updater messages: {0}", e.Message));
            }
        }


        private static void FindAndRegisterMessages()
        {
            try
            {
                // Same filter as the data-contract scan: a class that declares exactly one
                // MessageTypeAttribute directly.
                var classesWithMessageIdAttr = from t in Assembly.GetExecutingAssembly().GetTypes()
                                               where t.IsClass && t.GetCustomAttributes(typeof(MessageTypeAttribute), false).Count() == 1
                                               select t;

                foreach (var type in classesWithMessageIdAttr)
                {
                    var msgTypeAttr = type.GetCustomAttributes(typeof(MessageTypeAttribute), false).Select(attr => attr as MessageTypeAttribute).First();
                    // The attribute's Id is cast to int and stored through RegisterMessage, which
                    // ignores a type it has already seen.
                    RegisterMessage(type, (int)msgTypeAttr.Id);
                }
            }
            // Normal exceptions should not happen, unless a serious error is encountered.
            catch (Exception e)
            {
                Logger.Instance.WriteError(TraceSourceType.UpdaterService, string.Format("Unable to register updater messages: {0}", e.Message));
            }
        }

        private static string GetFullNameOf<T>(T type)
        {
            // Looks up the runtime type of the argument rather than T, so each Host or Application
            // subclass gets its own name. An object whose class is not a registered data contract
            // makes First throw InvalidOperationException.
            return s_dataContractEntities.Where(e => e.Key == type.GetType()).Select(e => e.Value).First();
        }

        private static XmlSerializer GetXmlSerializer(Type type)
        {
            // A null type, for example from an unknown message id in Get(MessageHeader), returns
            // null before reaching the XmlSerializer constructor.
            if (type == null)
            {
                return null;
            }

            XmlSerializer serializer;
            // The check, the creation and the fetch run under one lock, so two threads asking for
            // the same type cannot both add it, which would make Dictionary.Add throw.
            lock (Serializers)
            {
                if (!Serializers.ContainsKey(type))
                {
                    Serializers.Add(type, new XmlSerializer(type));
                }

                serializer = Serializers[type];
            }

            return serializer;
        }

        private static T Instanciate<T>(string fullname)
        {
            // The name is matched without regard to case, so "entities.host" finds the same class
            // as "Entities.Host". No match makes First throw InvalidOperationException. The found
            // class needs a public parameterless constructor for Activator, and a class not
            // assignable to T fails the cast.
            Type type = s_dataContractEntities.Where(e => string.Equals(e.Value, fullname, StringComparison.InvariantCultureIgnoreCase)).Select(e => e.Key).First();

            return (T)Activator.CreateInstance(type);
        }

        private static void RegisterMessage(Type messageType, int typeId)
        {
            lock (Messages)
            {
                // The first registration wins; a repeated type is ignored rather than making
                // Dictionary.Add throw.
                if (!Messages.ContainsKey(messageType))
                {
                    Messages.Add(messageType, typeId);
                }
            }
        }

        /// <summary>
        /// Reads an OutdatedFiles element written by WriteXmlOutdatedFiles. The loop handles the
        /// current node before calling Read, so the reader may start on the OutdatedFiles start tag
        /// or before it. The loop stops at the OutdatedFiles closing tag or at the end of input.
        /// </summary>
        public static OutdatedFiles ReadOutdatedFiles(XmlReader xmlReader)
        {
            bool exitLoop = false;
            IDictionary<UpdateFile, OutdatedFiles.DownloadState> outdatedFiles = new Dictionary<UpdateFile, OutdatedFiles.DownloadState>();

            do
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            if (string.Equals(xmlReader.Name, OutdatedFileTagName, StringComparison.InvariantCultureIgnoreCase))
                            {
                                // The State attribute is on the OutdatedFile wrapper, so it has to
                                // be read here, before ReadXmlUpdateFile moves the reader into the
                                // nested File element. Enum.Parse is case-sensitive and throws
                                // ArgumentException for a name that is not in DownloadState.
                                var downloadStateValue = xmlReader.GetAttribute(DownloadStateTagName);
                                if (string.IsNullOrEmpty(downloadStateValue))
                                {
                                    throw new SerializationException(string.Format("Corrupt XML file: attribute {0} in node {1} is missing or incorrect. [ReadOutdatedFiles]", DownloadStateTagName, OutdatedFileTagName));
                                }
                                var downloadState = (OutdatedFiles.DownloadState)Enum.Parse(typeof(OutdatedFiles.DownloadState), downloadStateValue);

                                // ReadXmlUpdateFile skips the current OutdatedFile start tag
                                // because its name matches none of its cases. It then reads the
                                // nested File and returns on the File closing tag. The next Read
                                // here reaches the OutdatedFile closing tag, which does not end
                                // this loop.
                                var updateFile = ReadXmlUpdateFile(xmlReader);

                                // Dictionary.Add throws ArgumentException if an equal UpdateFile
                                // is already a key.
                                outdatedFiles.Add(updateFile, downloadState);
                            }
                            break;
                        }

                    case XmlNodeType.EndElement:
                        {
                            exitLoop = string.Equals(xmlReader.Name, OutdatedFilesTagName, StringComparison.InvariantCultureIgnoreCase);
                        }
                        break;
                }

            } while (!exitLoop && xmlReader.Read());

            // States are applied only after every file has been collected, because the
            // OutdatedFiles set is built from the full key list first. A state other than
            // Downloaded or UpToDate gets no Mark call and keeps whatever state the constructor
            // gives it.
            var files = new OutdatedFiles(outdatedFiles.Keys);
            foreach (var outdatedFile in outdatedFiles)
            {
                switch (outdatedFile.Value)
                {
                    case OutdatedFiles.DownloadState.Downloaded:
                        files.MarkAsDownloaded(outdatedFile.Key);
                        break;
                    case OutdatedFiles.DownloadState.UpToDate:
                        files.MarkAsUpToDate(outdatedFile.Key);
                        break;
                }
            }
            return files;
        }

        /// <summary>
        /// Reads one Application element into the concrete class named by its Type attribute. Child
        /// elements are matched by name, in any order. Each ReadString leaves the reader on that
        /// child's closing tag, so checks for other names in the same pass fail, and the next Read
        /// moves on to the following sibling.
        /// </summary>
        public static Application ReadXmlApplication(XmlReader xmlReader)
        {
            Application application = null;
            bool exitLoop = false;

            do
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            if (string.Equals(xmlReader.Name, ApplicationTagName, StringComparison.OrdinalIgnoreCase))
                            {
                                // The Type attribute must be fetched while the reader is still on
                                // the start tag, because ReadStartElement below moves past the
                                // attributes.
                                var typeName = xmlReader.GetAttribute(ApplicationTypeTagName);
                                if (string.IsNullOrEmpty(typeName))
                                {
                                    throw new SerializationException(string.Format("Corrupt XML file: attribute {0} from node {1} is missing.", ApplicationTypeTagName, ApplicationTagName));
                                }

                                // ReadStartElement steps past the Application start tag, so the
                                // checks below already see the first child node in this same pass.
                                xmlReader.ReadStartElement(ApplicationTagName);
                                // Type must be a registered data-contract name, such as one
                                // produced by GetFullNameOf; otherwise Instanciate throws.
                                application = Instanciate<Application>(typeName);
                            }

                            // Child elements met before an Application start tag are ignored,
                            // because there is no object to fill yet.
                            if (application != null)
                            {
                                if (string.Equals(xmlReader.Name, CommandLineTagName, StringComparison.OrdinalIgnoreCase))
                                {
                                    application.CommandLine = xmlReader.ReadString();
                                }
                                if (string.Equals(xmlReader.Name, EnforceUserTokenCheckTagName, StringComparison.OrdinalIgnoreCase))
                                {
                                    // bool.Parse accepts "True" or "False" in any case, which
                                    // matches the invariant-culture strings the writer emits. An
                                    // empty element yields an empty string, which throws
                                    // FormatException.
                                    application.EnforceUserTokenCheck = bool.Parse(xmlReader.ReadString());
                                }
                                if (string.Equals(xmlReader.Name, InstallationPathTagName, StringComparison.OrdinalIgnoreCase))
                                {
                                    application.InstallationPath = xmlReader.ReadString();
                                }
                                if (string.Equals(xmlReader.Name, ProcessIdTagName, StringComparison.OrdinalIgnoreCase))
                                {
                                    // Convert.ToInt32 reads the text; empty or non-numeric text
                                    // throws FormatException.
                                    application.ProcessId = Convert.ToInt32(xmlReader.ReadString());
                                }
                                if (string.Equals(xmlReader.Name, VersionTagName, StringComparison.OrdinalIgnoreCase))
                                {
                                    application.Version = xmlReader.ReadString();
                                }
                                if (string.Equals(xmlReader.Name, RunAsServiceTagName, StringComparison.OrdinalIgnoreCase))
                                {
                                    application.RunAsService = bool.Parse(xmlReader.ReadString());
                                }

                                if (string.Equals(xmlReader.Name, MetadataTagName, StringComparison.OrdinalIgnoreCase))
                                {
                                    // The whole Metadata subtree is consumed here, which keeps its
                                    // Type and Version children from being taken as the
                                    // application's own Version. An empty Metadata element gives
                                    // null.
                                    application.LatestPackageInstalled = ReadXmlManifestMetadata(xmlReader);
                                }
                                if (string.Equals(xmlReader.Name, ServicesDependenciesTagName, StringComparison.OrdinalIgnoreCase))
                                {
                                    application.ServicesDependencies = xmlReader.ReadString();
                                }
                                if (string.Equals(xmlReader.Name, RoleEndPointTagName, StringComparison.OrdinalIgnoreCase))
                                {
                                    // For these two application types the end point is stored
                                    // through a ClientApplication cast. ExtractEndPoint returns
                                    // null unless the text splits into exactly two parts, and
                                    // throws if those two parts fail to parse.
                                    if (application.Type == ApplicationType.PlateReaderServer || application.Type == ApplicationType.SharpOS)
                                    {
                                        ((ClientApplication)application).SecurityCenterEndPoint = ExtractEndPoint(xmlReader.ReadString());
                                    }
                                }

                                // Id is parsed only for a PatrollerApplication; the Guid
                                // constructor throws FormatException on text that is not a GUID.
                                if (string.Equals(xmlReader.Name, IdTagName, StringComparison.OrdinalIgnoreCase) && (application is PatrollerApplication))
                                {
                                    ((PatrollerApplication)application).Id = new Guid(xmlReader.ReadString());
                                }
                                // For a PatrollerApplication, the RoleEndPoint text is parsed with
                                // the same strict ExtractEndPoint rules.
                                if (string.Equals(xmlReader.Name, RoleEndPointTagName, StringComparison.OrdinalIgnoreCase) && (application is PatrollerApplication))
                                {
                                    ((ClientApplication)application).SecurityCenterEndPoint = ExtractEndPoint(xmlReader.ReadString());
                                }
                                // KnownSharps is read only when it has content, because an empty
                                // element produces no closing tag for ProcessXmlKnownSharps to
                                // stop on. Hosts that are not MobileSharpHost appear as null
                                // entries in the list.
                                if (string.Equals(xmlReader.Name, KnownSharpsTagName, StringComparison.OrdinalIgnoreCase) &&
                                        !xmlReader.IsEmptyElement && (application is PatrollerApplication))
                                {
                                    ((PatrollerApplication)application).SharpsAddresses = new List<MobileSharpHost>(ProcessXmlKnownSharps(xmlReader));
                                }
                            }
                        }
                        break;

                    case XmlNodeType.EndElement:
                        {
                            // Nested Application elements inside KnownSharps hosts are consumed by
                            // the nested readers. The first Application closing tag seen here is
                            // therefore this element's own.
                            exitLoop = string.Equals(xmlReader.Name, ApplicationTagName, StringComparison.OrdinalIgnoreCase);
                        }
                        break;
                }

            } while (!exitLoop && xmlReader.Read());

            return application;
        }

        /// <summary>
        /// Collects each Application child until the Applications closing tag and returns them in
        /// document order.
        /// </summary>
        public static IEnumerable<Application> ReadXmlApplications(XmlReader xmlReader)
        {
            bool exitLoop = false; ;
            var applications = new List<Application>();

            do
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            // An empty Applications element has no closing-tag node, so it ends
                            // the loop at once. Because exitLoop stops the do-while before Read,
                            // the reader stays on that empty element for the caller, and the
                            // result is an empty list.
                            if (string.Equals(xmlReader.Name, ApplicationsTagName, StringComparison.OrdinalIgnoreCase) && xmlReader.IsEmptyElement)
                            {
                                exitLoop = true;
                            }

                            if (string.Equals(xmlReader.Name, ApplicationTagName, StringComparison.OrdinalIgnoreCase))
                            {
                                applications.Add(ReadXmlApplication(xmlReader));
                            }
                        }
                        break;

                    case XmlNodeType.EndElement:
                        {
                            exitLoop = string.Equals(xmlReader.Name, ApplicationsTagName, StringComparison.OrdinalIgnoreCase);
                        }
                        break;
                }

            } while (!exitLoop && xmlReader.Read());

            return applications;
        }

        /// <summary>
        /// Reads one Host element, creating the class named by its Type attribute and filling it
        /// through ProcessXmlHostContent.
        /// </summary>
        public static Host ReadXmlHost(XmlReader xmlReader)
        {
            var exitLoop = false;
            Host host = null;

            do
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            if (string.Equals(xmlReader.Name, HostTagName, StringComparison.OrdinalIgnoreCase))
                            {
                                var typeName = xmlReader.GetAttribute(ApplicationTypeTagName);
                                if (string.IsNullOrEmpty(typeName))
                                {
                                    throw new SerializationException(string.Format("Corrupt XML file: attribute {0} is missing from {1} node. [ReadXmlHost]", ApplicationTypeTagName, HostTagName));
                                }

                                // Name is optional; GetAttribute returns null when the attribute
                                // is absent.
                                var hostName = xmlReader.GetAttribute(HostNameTagName);

                                host = Instanciate<Host>(typeName);
                                host.Name = hostName;

                                ProcessXmlHostContent(xmlReader, host);

                                // ProcessXmlHostContent normally returns on the Host closing tag.
                                // Testing for it here ends the loop without another Read, so the
                                // caller still finds the reader on that tag. Otherwise the
                                // EndElement case below catches the Host closing tag later.
                                exitLoop = string.Equals(xmlReader.Name, HostTagName, StringComparison.OrdinalIgnoreCase) && xmlReader.NodeType == XmlNodeType.EndElement;
                            }
                        }
                        break;

                    case XmlNodeType.EndElement:
                        {
                            exitLoop = string.Equals(xmlReader.Name, HostTagName, StringComparison.OrdinalIgnoreCase);
                        }
                        break;
                }

            } while (!exitLoop && xmlReader.Read());

            return host;
        }

        /// <summary>
        /// Reads one Manifest element into its metadata and file list. Either part may be missing,
        /// which gives null metadata or an empty list.
        /// </summary>
        public static Manifest ReadXmlManifest(XmlReader xmlReader)
        {
            ManifestMetadata manifestMetadata = null;
            var files = new List<UpdateFile>();
            bool exitLoop = false;

            do
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            if (string.Equals(xmlReader.Name, MetadataTagName, StringComparison.OrdinalIgnoreCase))
                            {
                                manifestMetadata = ReadXmlManifestMetadata(xmlReader);
                            }

                            // An empty Files element is skipped, since ProcessXmlFiles waits for a
                            // Files closing tag that an empty element never produces. Each File's
                            // own Metadata child is consumed inside ProcessXmlFiles, so the
                            // Metadata check above only sees the manifest-level one.
                            if (string.Equals(xmlReader.Name, FilesTagName, StringComparison.OrdinalIgnoreCase) && !xmlReader.IsEmptyElement)
                            {
                                files = new List<UpdateFile>(ProcessXmlFiles(xmlReader));
                            }
                        }
                        break;

                    case XmlNodeType.EndElement:
                        {
                            // Ends on the Manifest closing tag. A Manifest written by
                            // WriteXmlManifest always holds Metadata and Files, so it is never an
                            // empty element.
                            exitLoop = string.Equals(xmlReader.Name, ManifestTagName, StringComparison.OrdinalIgnoreCase);
                        }
                        break;
                }

            } while (!exitLoop && xmlReader.Read());

            return new Manifest(manifestMetadata, files);
        }

        /// <summary>
        /// Reads a Metadata element. The children are optional and may come in any order; any child
        /// that is absent leaves the default value of a new ManifestMetadata.
        /// </summary>
        public static ManifestMetadata ReadXmlManifestMetadata(XmlReader xmlReader)
        {
            bool exitLoop = false;
            ManifestMetadata manifestMetadata = null;

            do
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            if (string.Equals(xmlReader.Name, MetadataTagName, StringComparison.OrdinalIgnoreCase))
                            {
                                // An empty element is what WriteXmlManifestMetadata writes for
                                // null metadata, so null comes back here and the reader is left on
                                // that empty element.
                                if (xmlReader.IsEmptyElement)
                                {
                                    return null; // we don't need to continue to read when the node is empty.
                                }

                                manifestMetadata = new ManifestMetadata();
                            }

                            if (manifestMetadata != null)
                            {
                                // Here the application type is a child element named "Type", not
                                // an attribute. Enum.Parse is case-sensitive and also accepts a
                                // numeric string, so "3" parses even when no member has that
                                // value.
                                if (string.Equals(xmlReader.Name, ApplicationTypeTagName, StringComparison.OrdinalIgnoreCase))
                                {
                                    var typeValue = xmlReader.ReadString();
                                    if (string.IsNullOrEmpty(typeValue))
                                    {
                                        throw new SerializationException(string.Format("Corrupt XML file: value of node {0} in {1} is missing or incorrect. [ReadXmlManifestMetadata].", ApplicationTypeTagName, MetadataTagName));
                                    }
                                    manifestMetadata.ApplicationType = (ApplicationType)Enum.Parse(typeof(ApplicationType), typeValue);
                                }

                                if (string.Equals(xmlReader.Name, UpdateTypeTagName, StringComparison.OrdinalIgnoreCase))
                                {
                                    var updateTypeValue = xmlReader.ReadString();
                                    if (string.IsNullOrEmpty(updateTypeValue))
                                    {
                                        throw new SerializationException(string.Format("Corrupt XML file: value of node {0} in {1} is missing or incorrect. [ReadXmlManifestMetadata].", UpdateTypeTagName, MetadataTagName));
                                    }
                                    manifestMetadata.UpdateType = (UpdateType)Enum.Parse(typeof(UpdateType), updateTypeValue);
                                }

                                // Package and AlternateDeployerForUpgrade may be empty. Type,
                                // UpdateType, Version, Removable and RequirePermission throw
                                // SerializationException when present without a value.
                                if (string.Equals(xmlReader.Name, PackageTagName, StringComparison.OrdinalIgnoreCase))
                                {
                                    manifestMetadata.PackageName = xmlReader.ReadString();
                                }

                                if (string.Equals(xmlReader.Name, VersionTagName, StringComparison.OrdinalIgnoreCase))
                                {
                                    var applicationVersion = xmlReader.ReadString();
                                    if (string.IsNullOrEmpty(applicationVersion))
                                    {
                                        throw new SerializationException(string.Format("Corrupt XML file: value of node {0} in {1} is missing or incorrect. [ReadXmlManifestMetadata].", VersionTagName, MetadataTagName));
                                    }
                                    manifestMetadata.ApplicationVersion = applicationVersion;
                                }

                                // The writer emits CanBeRemoved with invariant culture as "True"
                                // or "False", which bool.Parse reads back.
                                if (string.Equals(xmlReader.Name, RemovableTagName, StringComparison.OrdinalIgnoreCase))
                                {
                                    var removable = xmlReader.ReadString();
                                    if (string.IsNullOrEmpty(removable))
                                    {
                                        throw new SerializationException(string.Format("Corrupt XML file: value of node {0} in {1} is missing or incorrect. [ReadXmlManifestMetadata].", RemovableTagName, MetadataTagName));
                                    }
                                    manifestMetadata.CanBeRemoved = bool.Parse(removable);
                                }

                                if (string.Equals(xmlReader.Name, RequirePermissionTagName, StringComparison.OrdinalIgnoreCase))
                                {
                                    var requirePermission = xmlReader.ReadString();
                                    if (string.IsNullOrEmpty(requirePermission))
                                    {
                                        throw new SerializationException(string.Format("Corrupt XML file: value of node {0} in {1} is missing or incorrect. [ReadXmlManifestMetadata].", RequirePermissionTagName, MetadataTagName));
                                    }
                                    manifestMetadata.RequirePermission = bool.Parse(requirePermission);
                                }

                                if (string.Equals(xmlReader.Name, AlternateDeployerForUpgradeTagName, StringComparison.OrdinalIgnoreCase))
                                {
                                    manifestMetadata.AlternateDeployerForUpgrade = xmlReader.ReadString();
                                }
                            }
                        }
                        break;

                    case XmlNodeType.EndElement:
                        {
                            // Stops on the Metadata closing tag, which hands the reader back to
                            // the File or Application reader positioned on that tag.
                            exitLoop = string.Equals(xmlReader.Name, MetadataTagName, StringComparison.OrdinalIgnoreCase);
                        }
                        break;
                }

            } while (!exitLoop && xmlReader.Read());

            return manifestMetadata;
        }

        /// <summary>
        /// Reads a TargetContext element. Its four attributes are all required, and it may be
        /// followed by a Host child and a Manifest child.
        /// </summary>
        public static TargetContext ReadXmlTargetContext(XmlReader xmlReader)
        {
            bool exitLoop = false;
            TargetContext targetContext = null;
            do
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            if (string.Equals(xmlReader.Name, TargetContextTagName, StringComparison.InvariantCultureIgnoreCase))
                            {
                                var typeValue = xmlReader.GetAttribute(ApplicationContextTypeTagName);
                                // The Type attribute must name the TargetContext class itself, as
                                // written by GetType().Name. Any other value, or a missing
                                // attribute, leaves targetContext null and throws below.
                                if (string.Equals(typeValue, TargetContextTagName, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    targetContext = new TargetContext();
                                }

                                if (targetContext == null)
                                {
                                    throw new SerializationException(string.Format("Corrupt XML file: attribute {0} in node {1} is missing or incorrect. [ReadXmlTargetContext]", ApplicationContextTypeTagName, TargetContextTagName));
                                }

                                var stateValue = xmlReader.GetAttribute(StateTagName);
                                if (string.IsNullOrEmpty(stateValue))
                                {
                                    throw new SerializationException(string.Format("Corrupt XML file: attribute {0} in node {1} is missing or incorrect. [ReadXmlTargetContext]", StateTagName, TargetContextTagName));
                                }
                                // State and Failure are each parsed case-sensitively by Enum.Parse
                                // and combined into one Result.
                                var stateEnumValue = (Result.State)Enum.Parse(typeof(Result.State), stateValue);

                                var failureValue = xmlReader.GetAttribute(FailureTagName);
                                if (string.IsNullOrEmpty(failureValue))
                                {
                                    throw new SerializationException(string.Format("Corrupt XML file: attribute {0} in node {1} is missing or incorrect. [ReadXmlTargetContext]", FailureTagName, TargetContextTagName));
                                }
                                var failureEnumValue = (Failure)Enum.Parse(typeof(Failure), failureValue);

                                targetContext.Result = new Result { Failure = failureEnumValue, ResultState = stateEnumValue };

                                var applicationTypeValue = xmlReader.GetAttribute(TargetContextApplicationTypeTagName);
                                if (string.IsNullOrEmpty(applicationTypeValue))
                                {
                                    throw new SerializationException(string.Format("Corrupt XML file: attribute {0} in node {1} is missing or incorrect. [ReadXmlTargetContext]", TargetContextApplicationTypeTagName, TargetContextTagName));
                                }
                                var applicationTypeEnumValue = (ApplicationType)Enum.Parse(typeof(ApplicationType), applicationTypeValue);
                                targetContext.ApplicationType = applicationTypeEnumValue;
                            }

                            // Host and Manifest are handed to their own readers, which consume the
                            // whole subtree. Their inner closing tags therefore never reach the
                            // TargetContext closing-tag test.
                            if (targetContext != null)
                            {
                                if (string.Equals(xmlReader.Name, HostTagName, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    targetContext.Host = ReadXmlHost(xmlReader);
                                }

                                if (string.Equals(xmlReader.Name, ManifestTagName, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    targetContext.Manifest = ReadXmlManifest(xmlReader);
                                }
                            }
                        }
                        break;
                    case XmlNodeType.EndElement:
                        {
                            exitLoop = string.Equals(xmlReader.Name, TargetContextTagName, StringComparison.InvariantCultureIgnoreCase);
                        }
                        break;

                }
            }
            while (!exitLoop && xmlReader.Read());

            return targetContext;
        }

        /// <summary>
        /// Reads one File element. The FileInfo, RelativeFilePath and Length attributes are
        /// required, while the Hash and Metadata children are optional and default to null.
        /// </summary>
        public static UpdateFile ReadXmlUpdateFile(XmlReader xmlReader)
        {
            bool exitLoop = false;
            ManifestMetadata manifestMetadata = null;

            System.IO.FileInfo fileInfo = null;
            var relativeFilePath = string.Empty;
            long length = 0;
            byte[] hash = null;

            do
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            if (string.Equals(xmlReader.Name, FileTagName, StringComparison.OrdinalIgnoreCase))
                            {
                                var fileValue = xmlReader.GetAttribute(FileInfoTagName);
                                if (string.IsNullOrEmpty(fileValue))
                                {
                                    throw new SerializationException(string.Format("Corrupt XML file: Attribute {0} in {1} is missing or incorrect. [ReadXmlUpdateFile].", FileInfoTagName, FileTagName));
                                }
                                // FileInfo only wraps the path, so the file does not need to exist
                                // on this machine.
                                fileInfo = new System.IO.FileInfo(fileValue);

                                relativeFilePath = xmlReader.GetAttribute(RelativeFilePathTagName);

                                if (string.IsNullOrEmpty(relativeFilePath))
                                {
                                    throw new SerializationException(string.Format("Corrupt XML file: Attribute {0} in {1} is missing or incorrect. [ReadXmlUpdateFile].", RelativeFilePathTagName, FileTagName));
                                }

                                var lengthValue = xmlReader.GetAttribute(LengthTagName);
                                if (string.IsNullOrEmpty(lengthValue))
                                {
                                    throw new SerializationException(string.Format("Corrupt XML file: Attribute {0} in {1} is missing or incorrect. [ReadXmlUpdateFile].", LengthTagName, FileTagName));
                                }
                                // Convert.ToInt64 throws FormatException or OverflowException for
                                // text that is not a 64-bit integer.
                                length = Convert.ToInt64(lengthValue);
                            }
                            else if (string.Equals(xmlReader.Name, HashTagName, StringComparison.OrdinalIgnoreCase))
                            {
                                // The hash is the Base64 text of the Data attribute; for example,
                                // "AQID" decodes to the bytes 1, 2 and 3. An empty or missing
                                // attribute yields an empty array, which is also how an empty hash
                                // is written.
                                var dataValue = xmlReader.GetAttribute(DataTagName);
                                if (!string.IsNullOrEmpty(dataValue))
                                {
                                    hash = Convert.FromBase64String(dataValue);
                                }
                                else
                                {
                                    hash = new byte[0];
                                }
                            }
                            else if (string.Equals(xmlReader.Name, MetadataTagName, StringComparison.OrdinalIgnoreCase))
                            {
                                // Reads the file's own metadata; an empty Metadata element yields
                                // null.
                                manifestMetadata = ReadXmlManifestMetadata(xmlReader);
                            }
                        }
                        break;

                    case XmlNodeType.EndElement:
                        {
                            exitLoop = string.Equals(xmlReader.Name, FileTagName, StringComparison.OrdinalIgnoreCase);
                        }
                        break;
                }

            } while (!exitLoop && xmlReader.Read());

            // A File with no Hash element keeps hash null.
            return new UpdateFile(manifestMetadata, fileInfo, length, relativeFilePath, hash);
        }

        /// <summary>
        /// Collects each UpdateScope child until the UpdateScopes closing tag.
        /// </summary>
        public static IEnumerable<UpdateScope> ReadXmlUpdateScopes(XmlReader xmlReader)
        {
            var scopes = new List<UpdateScope>();
            bool exitLoop = false;

            do
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            if (string.Equals(xmlReader.Name, UpdateScopeTagName, StringComparison.OrdinalIgnoreCase))
                            {
                                scopes.Add(ProcessXmlUpdateScope(xmlReader));
                            }
                        }
                        break;

                    case XmlNodeType.EndElement:
                        {
                            exitLoop = string.Equals(xmlReader.Name, UpdateScopesTagName, StringComparison.OrdinalIgnoreCase);
                        }
                        break;
                }

            } while (!exitLoop && xmlReader.Read());

            return scopes;
        }

        private static string[] SplitEndPoint(string serializedEndPoint)
        {
            Match match = Ipv6DetectionRegex.Match(serializedEndPoint);
            return match.Success ? new[] { match.Groups["IpAddress"].Value, match.Groups["IpPort"].Value } : serializedEndPoint.Split(':');
        }

        /// <summary>
        /// Returns null when the split does not give exactly two parts, for example "localhost" or
        /// "fe80::1". With two parts, IPAddress.Parse and int.Parse throw on bad text, including an
        /// empty port, and IPEndPoint throws ArgumentOutOfRangeException for a port outside 0 to
        /// 65535.
        /// </summary>
        private static IPEndPoint ExtractEndPoint(string serializedEndPoint)
        {
            var splitIpPort = SplitEndPoint(serializedEndPoint);
            if (splitIpPort.Length == 2)
            {
                return new IPEndPoint(IPAddress.Parse(splitIpPort[0]), int.Parse(splitIpPort[1]));
            }

            return null;
        }

        /// <summary>
        /// Reads the Applications subtree and adds every entry to the host. Afterwards the reader
        /// is on the Applications closing tag, or on the element itself if it was empty.
        /// </summary>
        private static void ProcessXmlApplications(XmlReader xmlReader, Host host)
        {
            host.AddApplications(ReadXmlApplications(xmlReader));
        }

        /// <summary>
        /// The reader arrives on a CameraOrientation start tag. ReadStartElement steps inside, and
        /// ReadElementString requires the next content element to be Orientation; it returns that
        /// element's text and moves past it, or throws XmlException. The caller's loop then passes
        /// the CameraOrientation closing tag.
        /// </summary>
        private static void ProcessXmlCameraOrientation(XmlReader xmlReader, ICollection<CameraOrientationAssociation> cameraAssociations)
        {
            xmlReader.ReadStartElement(CameraOrientationTagName);
            var cameraOrientationAssociation = new CameraOrientationAssociation
            {
                CameraOrientation = (Orientation)Enum.Parse(typeof(Orientation), xmlReader.ReadElementString(OrientationTagName))
            };
            cameraAssociations.Add(cameraOrientationAssociation);
        }

        /// <summary>
        /// Collects each Host child until the ConnectedHosts closing tag. The caller has already
        /// returned early for an empty ConnectedHosts element.
        /// </summary>
        private static IEnumerable<Host> ProcessXmlConnectedHosts(XmlReader xmlReader)
        {
            var connectedHosts = new List<Host>();

            bool exitLoop = false;
            do
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            if (string.Equals(xmlReader.Name, HostTagName, StringComparison.OrdinalIgnoreCase))
                            {
                                connectedHosts.Add(ReadXmlHost(xmlReader));
                            }
                        }
                        break;

                    case XmlNodeType.EndElement:
                        {
                            exitLoop = string.Equals(xmlReader.Name, ConnectedHostsTagname, StringComparison.OrdinalIgnoreCase);
                        }
                        break;
                }

            } while (!exitLoop && xmlReader.Read());

            return connectedHosts;
        }

        /// <summary>
        /// Collects each File child until the Files closing tag. ReadXmlManifest only calls this
        /// for a non-empty Files element.
        /// </summary>
        private static IEnumerable<UpdateFile> ProcessXmlFiles(XmlReader xmlReader)
        {
            var files = new List<UpdateFile>();
            bool exitLoop = false;

            do
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            if (string.Equals(xmlReader.Name, FileTagName, StringComparison.OrdinalIgnoreCase))
                            {
                                files.Add(ReadXmlUpdateFile(xmlReader));
                            }
                        }
                        break;

                    case XmlNodeType.EndElement:
                        {
                            exitLoop = string.Equals(xmlReader.Name, FilesTagName, StringComparison.OrdinalIgnoreCase);
                        }
                        break;
                }

            } while (!exitLoop && xmlReader.Read());

            return files;
        }

        /// <summary>
        /// Handles only the node the reader is on, without advancing: an Id element sets the host's
        /// GUID. The loop in ProcessXmlSharpHostContent supplies the next node.
        /// </summary>
        private static void ProcessXmlFixedSharpHostContent(XmlReader xmlReader, FixedSharpHost client)
        {
            switch (xmlReader.NodeType)
            {
                case XmlNodeType.Element:
                    {
                        if (string.Equals(xmlReader.Name, IdTagName, StringComparison.OrdinalIgnoreCase))
                        {
                            client.Id = new Guid(xmlReader.ReadString());
                        }

                        return;
                    }
            }
        }

        /// <summary>
        /// Walks a Host element's children until the Host closing tag. Type-specific content is
        /// read only after the Applications element, which matches the order WriteXmlHostContent
        /// uses: Applications first, then ConnectedHosts for a patroller, or SerialNumber and the
        /// rest for a sharp host.
        /// </summary>
        private static void ProcessXmlHostContent(XmlReader xmlReader, Host host)
        {
            bool exitLoop = false;
            do
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            if (string.Equals(xmlReader.Name, ApplicationsTagName, StringComparison.OrdinalIgnoreCase))
                            {
                                ProcessXmlApplications(xmlReader, host);

                                if (host is PatrollerHost)
                                {
                                    // Reads ConnectedHosts and returns; this loop then continues
                                    // to the Host closing tag.
                                    ProcessXmlPatrollerHostContent(xmlReader, host as PatrollerHost);
                                }
                                else if (host is SharpHost)
                                {
                                    ProcessXmlSharpHostContent(xmlReader, host as SharpHost);
                                    // ProcessXmlSharpHostContent already reads up to the Host
                                    // closing tag, so the loop must end here without another Read.
                                    // Otherwise it would run past this Host into the caller's
                                    // content.
                                    exitLoop = string.Equals(xmlReader.Name, HostTagName, StringComparison.OrdinalIgnoreCase);
                                }
                            }
                        }
                        break;

                    case XmlNodeType.EndElement:
                        {
                            exitLoop = string.Equals(xmlReader.Name, HostTagName, StringComparison.OrdinalIgnoreCase);
                        }
                        break;
                }

            } while (!exitLoop && xmlReader.Read());
        }
  
        /// <summary>
        /// Collects the Host children of KnownSharps. A host whose class is not MobileSharpHost is
        /// added as null because of the as cast.
        /// </summary>
        private static IEnumerable<MobileSharpHost> ProcessXmlKnownSharps(XmlReader xmlReader)
        {
            var knownSharps = new List<MobileSharpHost>();

            bool exitLoop = false;
            do
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            if (string.Equals(xmlReader.Name, HostTagName, StringComparison.OrdinalIgnoreCase))
                            {
                                knownSharps.Add(ReadXmlHost(xmlReader) as MobileSharpHost);
                            }
                        }
                        break;

                    case XmlNodeType.EndElement:
                        {
                            exitLoop = string.Equals(xmlReader.Name, KnownSharpsTagName, StringComparison.OrdinalIgnoreCase);
                        }
                        break;
                }

            } while (!exitLoop && xmlReader.Read());

            return knownSharps;
        }

        /// <summary>
        /// Handles the single node the reader is on and is called once per node by
        /// ProcessXmlSharpHostContent. Except for Location, which it reads through to its closing
        /// tag, it does not advance beyond the current element.
        /// </summary>
        private static void ProcessXmlMobileSharpHostContent(XmlReader xmlReader, MobileSharpHost host)
        {
            switch (xmlReader.NodeType)
            {
                case XmlNodeType.Element:
                    {
                        if (string.Equals(xmlReader.Name, SynchronizationTokenTagName, StringComparison.OrdinalIgnoreCase))
                        {
                            // SynchronizationToken fills PairingToken, and DiscoveryPort fills
                            // PairingPort; the element names differ from the property names.
                            host.PairingToken = new Guid(xmlReader.ReadString());
                        }

                        if (string.Equals(xmlReader.Name, PatrollerIdTagName, StringComparison.OrdinalIgnoreCase))
                        {
                            host.PatrollerId = new Guid(xmlReader.ReadString());
                        }

                        if (string.Equals(xmlReader.Name, DiscoveryPortTagName, StringComparison.OrdinalIgnoreCase))
                        {
                            host.PairingPort = int.Parse(xmlReader.ReadString());
                        }

                        if (string.Equals(xmlReader.Name, LocationTagName, StringComparison.OrdinalIgnoreCase))
                        {
                            // The association container is created when needed, then its array is
                            // replaced as a whole by what this Location holds.
                            if (host.CameraOrientations == null)
                            {
                                host.CameraOrientations = new CameraOrientationAssociations();
                            }

                            var associations = new List<CameraOrientationAssociation>();
                            // An empty Location element has no closing tag to wait for, so the
                            // loop is skipped and the array becomes empty. Otherwise Read runs
                            // first, because the reader is still on the Location start tag.
                            bool exitLoop = xmlReader.IsEmptyElement;
                            while (!exitLoop && xmlReader.Read())
                            {
                                switch (xmlReader.NodeType)
                                {
                                    case XmlNodeType.Element:
                                        {
                                            if (string.Equals(xmlReader.Name, CameraOrientationTagName, StringComparison.OrdinalIgnoreCase))
                                            {
                                                ProcessXmlCameraOrientation(xmlReader, associations);
                                            }
                                        }
                                        break;

                                    case XmlNodeType.EndElement:
                                        {
                                            exitLoop = string.Equals(xmlReader.Name, LocationTagName, StringComparison.OrdinalIgnoreCase);
                                        }
                                        break;
                                }
                            }

                            host.CameraOrientations.CameraOrientations = associations.ToArray();
                        }

                        if (string.Equals(xmlReader.Name, IpAddressTagName, StringComparison.OrdinalIgnoreCase))
                        {
                            var ipAddress = xmlReader.ReadString();
                            if (!string.IsNullOrEmpty(ipAddress))
                            {
                                IPAddress outAddress;
                                // An address that fails to parse is ignored and IpAddress keeps
                                // its previous value, unlike the strict parsing of RoleEndPoint.
                                if (IPAddress.TryParse(ipAddress, out outAddress))
                                {
                                    host.IpAddress = outAddress;
                                }
                            }
                        }

                        if (string.Equals(xmlReader.Name, PatrollerEndPointTagName, StringComparison.OrdinalIgnoreCase))
                        {
                            var patrollerEndPoint = xmlReader.ReadString();
                            if (!string.IsNullOrEmpty(patrollerEndPoint))
                            {
                                // Lenient parse: text that does not split into two parts, or whose
                                // parts fail TryParse, leaves LastKnownPatrollerEndPoint
                                // unchanged. A port outside IPEndPoint's range still passes
                                // int.TryParse and throws from the IPEndPoint constructor.
                                var results = SplitEndPoint(patrollerEndPoint);
                                if (results.Length == 2)
                                {
                                    IPAddress outAddress;
                                    int outPort;
                                    if (IPAddress.TryParse(results[0], out outAddress) && int.TryParse(results[1], out outPort))
                                    {
                                        host.LastKnownPatrollerEndPoint = new IPEndPoint(outAddress, outPort);
                                    }

                                }
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Searches forward from the end of Applications for ConnectedHosts and adds each host
        /// found there to the patroller.
        /// </summary>
        private static void ProcessXmlPatrollerHostContent(XmlReader xmlReader, PatrollerHost clientHost)
        {
            bool exitLoop = false;
            do
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            if (string.Equals(xmlReader.Name, ConnectedHostsTagname, StringComparison.OrdinalIgnoreCase))
                            {
                                if (xmlReader.IsEmptyElement)
                                {
                                    return; // we do not need to continue to read when the node is empty.
                                }

                                foreach (var connectedHost in ProcessXmlConnectedHosts(xmlReader))
                                {
                                    clientHost.AddAttachedHost(connectedHost);
                                }

                                // ProcessXmlConnectedHosts returns on the ConnectedHosts closing
                                // tag. The test ends this loop there without another Read, so
                                // ProcessXmlHostContent resumes from that position.
                                exitLoop = string.Equals(xmlReader.Name, ConnectedHostsTagname, StringComparison.OrdinalIgnoreCase) && xmlReader.NodeType == XmlNodeType.EndElement;
                            }
                        }
                        break;
                    case XmlNodeType.EndElement:
                        {
                            exitLoop = string.Equals(xmlReader.Name, ConnectedHostsTagname, StringComparison.OrdinalIgnoreCase);
                        }
                        break;
                }

            } while (!exitLoop && xmlReader.Read());
        }

        /// <summary>
        /// Passes each element up to the Host closing tag through two steps. SerialNumber is read
        /// for any SharpHost, and the same node is then offered to the mobile or fixed handler,
        /// each of which acts only on its own element names.
        /// </summary>
        private static void ProcessXmlSharpHostContent(XmlReader xmlReader, SharpHost client)
        {
            bool exitLoop = false;
            do
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            if (string.Equals(xmlReader.Name, SerialNumberTagName, StringComparison.OrdinalIgnoreCase))
                            {
                                client.SerialNumber = xmlReader.ReadString();
                            }

                            if (client is MobileSharpHost)
                            {
                                ProcessXmlMobileSharpHostContent(xmlReader, client as MobileSharpHost);
                            }
                            else if (client is FixedSharpHost)
                            {
                                ProcessXmlFixedSharpHostContent(xmlReader, client as FixedSharpHost);
                            }
                        }
                        break;

                    case XmlNodeType.EndElement:
                        {
                            exitLoop = string.Equals(xmlReader.Name, HostTagName, StringComparison.OrdinalIgnoreCase);
                        }
                        break;
                }

            } while (!exitLoop && xmlReader.Read());
        }

        /// <summary>
        /// Reads one UpdateScope element: three required attributes, then any number of Manifest
        /// and Host children in any order.
        /// </summary>
        private static UpdateScope ProcessXmlUpdateScope(XmlReader xmlReader)
        {
            UpdateScope scope = null;
            bool exitLoop = false;
            var manifests = new List<Manifest>();
            var hosts = new List<Host>();

            do
            {
                switch (xmlReader.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            if (string.Equals(xmlReader.Name, UpdateScopeTagName, StringComparison.OrdinalIgnoreCase))
                            {
                                var applicationTypeValue = xmlReader.GetAttribute(ApplicationTypeTagName);
                                if (string.IsNullOrEmpty(applicationTypeValue))
                                {
                                    throw new SerializationException(string.Format("Corrupt XML file: attribute {0} in node {1} is missing or incorrect. [ProcessXmlManifestCollection]", ApplicationTypeTagName, UpdateScopeTagName));
                                }
                                var updateTypeValue = xmlReader.GetAttribute(UpdateTypeTagName);
                                if (string.IsNullOrEmpty(updateTypeValue))
                                {
                                    throw new SerializationException(string.Format("Corrupt XML file: attribute {0} in node {1} is missing or incorrect. [ProcessXmlManifestCollection]", UpdateTypeTagName, UpdateScopeTagName));
                                }
                                var requirePermissionValue = xmlReader.GetAttribute(RequirePermissionTagName);
                                if (string.IsNullOrEmpty(requirePermissionValue))
                                {
                                    throw new SerializationException(string.Format("Corrupt XML file: attribute {0} in node {1} is missing or incorrect. [ProcessXmlManifestCollection]", RequirePermissionTagName, UpdateScopeTagName));
                                }

                                var applicationType = (ApplicationType)Enum.Parse(typeof(ApplicationType), applicationTypeValue);
                                var updateType = (UpdateType)Enum.Parse(typeof(UpdateType), updateTypeValue);
                                // bool.Parse reads the "True" or "False" that WriteXmlUpdateScope
                                // writes with invariant culture.
                                var requirePermission = bool.Parse(requirePermissionValue);

                                scope = new UpdateScope(applicationType, updateType, requirePermission);
                            }

                            if (scope != null)
                            {
                                if (string.Equals(xmlReader.Name, ManifestTagName, StringComparison.OrdinalIgnoreCase))
                                {
                                    manifests.Add(ReadXmlManifest(xmlReader));
                                }

                                if (string.Equals(xmlReader.Name, HostTagName, StringComparison.OrdinalIgnoreCase))
                                {
                                    hosts.Add(ReadXmlHost(xmlReader));
                                }
                            }
                        }
                        break;

                    case XmlNodeType.EndElement:
                        {
                            exitLoop = string.Equals(xmlReader.Name, UpdateScopeTagName, StringComparison.OrdinalIgnoreCase);
                        }
                        break;
                }

            } while (!exitLoop && xmlReader.Read());

            // Manifests and hosts are attached only when the UpdateScope closing tag was reached.
            // If the input ends first, the scope is returned without them.
            if (exitLoop && scope != null)
            {
                scope.Add(manifests);
                scope.Add(hosts);
            }

            return scope;
        }

        /// <summary>
        /// Writes an Application element whose Type attribute is the class's data-contract name
        /// from GetFullNameOf, which ReadXmlApplication uses to recreate the same class. The class
        /// must be a registered data contract, or GetFullNameOf throws.
        /// </summary>
        public static void WriteXmlApplication(XmlWriter xmlWriter, Application application)
        {
            xmlWriter.WriteStartElement(ApplicationTagName, string.Empty);
            xmlWriter.WriteAttributeString(ApplicationTypeTagName, GetFullNameOf(application));
            WriteXmlApplicationContent(xmlWriter, application);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Always writes the Applications element. With no entries, WriteEndElement produces an
        /// empty element, which ReadXmlApplications detects through IsEmptyElement.
        /// </summary>
        public static void WriteXmlApplications(XmlWriter xmlWriter, IEnumerable<Application> applications)
        {
            xmlWriter.WriteStartElement(ApplicationsTagName, string.Empty);
            foreach (var application in applications)
            {
                WriteXmlApplication(xmlWriter, application);
            }
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Host's Type attribute uses the same data-contract name scheme as applications. host must
        /// not be null, because GetFullNameOf calls GetType on it.
        /// </summary>
        public static void WriteXmlHost(XmlWriter xmlWriter, Host host)
        {
            xmlWriter.WriteStartElement(HostTagName, string.Empty);
            xmlWriter.WriteAttributeString(ApplicationTypeTagName, GetFullNameOf(host));
            xmlWriter.WriteAttributeString(HostNameTagName, host.Name);
            WriteXmlHostContent(xmlWriter, host);
            xmlWriter.WriteEndElement();
        }

        public static void WriteXmlManifest(XmlWriter xmlWriter, Manifest manifest)
        {
            // A null manifest writes nothing, and the reading side then leaves the Manifest
            // property null.
            if (manifest == null)
            {
                return;
            }

            xmlWriter.WriteStartElement(ManifestTagName, string.Empty);

            // Metadata is always written, empty when null, and is followed by a Files element that
            // is empty when there are no files; ReadXmlManifest skips an empty Files.
            WriteXmlManifestMetadata(xmlWriter, manifest.Metadata);

            xmlWriter.WriteStartElement(FilesTagName, string.Empty);
            foreach (var file in manifest.Files)
            {
                WriteXmlUpdateFile(xmlWriter, file);
            }
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement();
        }

        public static void WriteXmlManifestMetadata(XmlWriter xmlWriter, ManifestMetadata manifestMetadata)
        {
            // The element is written even for null metadata, producing an empty Metadata element
            // that ReadXmlManifestMetadata turns back into null.
            xmlWriter.WriteStartElement(MetadataTagName, string.Empty);

            if (manifestMetadata != null)
            {
                // Enum.GetName yields the member name that Enum.Parse reads back, and the booleans
                // use invariant culture, "True" or "False". The reader matches by name, so the
                // order of these children does not matter.
                xmlWriter.WriteElementString(ApplicationTypeTagName, string.Empty, Enum.GetName(typeof(ApplicationType), manifestMetadata.ApplicationType));
                xmlWriter.WriteElementString(PackageTagName, string.Empty, manifestMetadata.PackageName);
                xmlWriter.WriteElementString(UpdateTypeTagName, string.Empty, Enum.GetName(typeof(UpdateType), manifestMetadata.UpdateType));
                xmlWriter.WriteElementString(VersionTagName, string.Empty, manifestMetadata.ApplicationVersion);
                xmlWriter.WriteElementString(RemovableTagName, string.Empty, manifestMetadata.CanBeRemoved.ToString(System.Globalization.CultureInfo.InvariantCulture));
                xmlWriter.WriteElementString(RequirePermissionTagName, string.Empty, manifestMetadata.RequirePermission.ToString(System.Globalization.CultureInfo.InvariantCulture));
                xmlWriter.WriteElementString(AlternateDeployerForUpgradeTagName, string.Empty, manifestMetadata.AlternateDeployerForUpgrade);
            }

            xmlWriter.WriteEndElement();
        }

        public static void WriteXmlOutdatedFiles(XmlWriter xmlWriter, OutdatedFiles outdatedFiles)
        {
            xmlWriter.WriteStartElement(OutdatedFilesTagName, string.Empty);

            // Each file's download state is taken from the collection's indexer and written as an
            // attribute on its OutdatedFile wrapper.
            foreach (var file in outdatedFiles)
            {
                WriteXmlOutdatedFile(xmlWriter, file, outdatedFiles[file]);
            }

            xmlWriter.WriteEndElement();
        }

        public static void WriteXmlTargetContext(XmlWriter xmlWriter, TargetContext targetContext)
        {
            xmlWriter.WriteStartElement(TargetContextTagName, string.Empty);

            // Writes the runtime class name. ReadXmlTargetContext accepts only "TargetContext"
            // here, so only an object whose class has that name reads back.
            xmlWriter.WriteAttributeString(ApplicationContextTypeTagName, targetContext.GetType().Name);
            xmlWriter.WriteAttributeString(StateTagName, Enum.GetName(typeof(Result.State), targetContext.Result.ResultState));
            xmlWriter.WriteAttributeString(FailureTagName, Enum.GetName(typeof(Failure), targetContext.Result.Failure));

            xmlWriter.WriteAttributeString(TargetContextApplicationTypeTagName, Enum.GetName(typeof(ApplicationType), targetContext.ApplicationType));

            // Host is required, since WriteXmlHost dereferences it. Manifest may be null and is
            // then left out.
            WriteXmlHost(xmlWriter, targetContext.Host);
            WriteXmlManifest(xmlWriter, targetContext.Manifest);

            xmlWriter.WriteEndElement();
        }

        public static void WriteXmlUpdateFile(XmlWriter xmlWriter, UpdateFile updateFile)
        {
            xmlWriter.WriteStartElement(FileTagName, string.Empty);
            // Attribute order does not matter to ReadXmlUpdateFile, which fetches each attribute
            // by name. Length uses invariant culture, matching Convert.ToInt64 on the reading
            // side.
            xmlWriter.WriteAttributeString(RelativeFilePathTagName, updateFile.RelativeFilePath);
            xmlWriter.WriteAttributeString(FileInfoTagName, updateFile.FullName);
            xmlWriter.WriteAttributeString(LengthTagName, updateFile.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));

            WriteXmlManifestMetadata(xmlWriter, updateFile.ManifestMetadata);

            xmlWriter.WriteStartElement(HashTagName, string.Empty);
            // Hash must not be null; Convert.ToBase64String throws ArgumentNullException for a
            // null array.
            string fileHash = Convert.ToBase64String(updateFile.Hash, 0, updateFile.Hash.Length);
            xmlWriter.WriteAttributeString(DataTagName, fileHash);
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement();
        }

        public static void WriteXmlUpdateScopes(XmlWriter xmlWriter, IEnumerable<UpdateScope> updateScopes)
        {
            // Writes the UpdateScopes wrapper; each scope's attributes and children are written by
            // WriteXmlUpdateScope.
            xmlWriter.WriteStartElement(UpdateScopesTagName, string.Empty);
            foreach (var updateScope in updateScopes)
            {
                WriteXmlUpdateScope(xmlWriter, updateScope);
            }
            xmlWriter.WriteEndElement();
        }

        private static void WriteXmlApplicationContent(XmlWriter xmlWriter, Application application)
        {
            // The common fields are written as child elements. A null string property produces an
            // empty element, which the reader turns into an empty string rather than null.
            xmlWriter.WriteElementString(CommandLineTagName, string.Empty, application.CommandLine);
            xmlWriter.WriteElementString(EnforceUserTokenCheckTagName, string.Empty, application.EnforceUserTokenCheck.ToString(System.Globalization.CultureInfo.InvariantCulture));
            xmlWriter.WriteElementString(InstallationPathTagName, string.Empty, application.InstallationPath);
            xmlWriter.WriteElementString(ProcessIdTagName, string.Empty, application.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            xmlWriter.WriteElementString(VersionTagName, string.Empty, application.Version);
            xmlWriter.WriteElementString(RunAsServiceTagName, string.Empty, application.RunAsService.ToString(System.Globalization.CultureInfo.InvariantCulture));
            xmlWriter.WriteElementString(ServicesDependenciesTagName, string.Empty, application.ServicesDependencies);
            // The latest installed package is written as a Metadata element, empty when null.
            WriteXmlManifestMetadata(xmlWriter, application.LatestPackageInstalled);

            // PatrollerApplication is tested before ClientApplication, so a patroller always takes
            // its own branch even when it would also pass the ClientApplication test.
            if (application is PatrollerApplication)
            {
                WriteXmlPatrollerApplicationContent(xmlWriter, application as PatrollerApplication);
            }
            else if (application is ClientApplication)
            {
                WriteXmlFixedPlateReaderServerApplicationContent(xmlWriter, application as ClientApplication);
            }
        }

        private static void WriteXmlConnectedHosts(XmlWriter xmlWriter, IEnumerable<Host> connectedHosts)
        {
            xmlWriter.WriteStartElement(ConnectedHostsTagname, string.Empty);
            foreach (var connectedHost in connectedHosts)
            {
                WriteXmlHost(xmlWriter, connectedHost);
            }
            xmlWriter.WriteEndElement();
        }

        private static void WriteXmlFixedPlateReaderServerApplicationContent(XmlWriter xmlWriter, ClientApplication executable)
        {
            // IPEndPoint.ToString gives "a.b.c.d:port" or "[ipv6]:port", the two forms
            // SplitEndPoint can split back. SecurityCenterEndPoint must not be null here.
            xmlWriter.WriteElementString(RoleEndPointTagName, string.Empty, executable.SecurityCenterEndPoint.ToString());
        }

        private static void WriteXmlFixedSharpHostContent(XmlWriter xmlWriter, FixedSharpHost client)
        {
            // Guid.ToString uses the default hyphenated format, which the Guid constructor in
            // ProcessXmlFixedSharpHostContent parses back.
            xmlWriter.WriteElementString(IdTagName, string.Empty, client.Id.ToString());
        }

        private static void WriteXmlHostContent(XmlWriter xmlWriter, Host host)
        {
            // Applications is written first for every host. The readers look for ConnectedHosts or
            // sharp-host content only after the Applications element, so this order must be kept.
            WriteXmlApplications(xmlWriter, host.Applications);

            if (host is PatrollerHost)
            {
                WriteXmlPatrollerHostContent(xmlWriter, host as PatrollerHost);
            }
            else if (host is SharpHost)
            {
                WriteXmlSharpHostContent(xmlWriter, host as SharpHost);
            }
        }

        /// <summary>
        /// Always writes the KnownSharps element. When it is empty, ReadXmlApplication skips it
        /// through IsEmptyElement.
        /// </summary>
        private static void WriteXmlKnownSharps(XmlWriter xmlWriter, IEnumerable<MobileSharpHost> knownSharps)
        {
            xmlWriter.WriteStartElement(KnownSharpsTagName, string.Empty);
            foreach (MobileSharpHost knownSharp in knownSharps)
            {
                WriteXmlHost(xmlWriter, knownSharp);
            }
            xmlWriter.WriteEndElement();
        }

        private static void WriteXmlMobileSharpHostContent(XmlWriter xmlWriter, MobileSharpHost host)
        {
            // PairingToken and PairingPort are stored under SynchronizationToken and
            // DiscoveryPort, the names ProcessXmlMobileSharpHostContent looks for.
            xmlWriter.WriteElementString(SynchronizationTokenTagName, string.Empty, host.PairingToken.ToString());
            xmlWriter.WriteElementString(PatrollerIdTagName, string.Empty, host.PatrollerId.ToString());

            if (host.IpAddress != null)
            {
                xmlWriter.WriteElementString(IpAddressTagName, string.Empty, host.IpAddress.ToString());
            }

            // IPEndPoint.ToString output, which ProcessXmlMobileSharpHostContent splits with
            // SplitEndPoint and parses leniently.
            if (host.LastKnownPatrollerEndPoint != null)
            {
                xmlWriter.WriteElementString(PatrollerEndPointTagName, string.Empty, host.LastKnownPatrollerEndPoint.ToString());
            }

            // Location is always written, even with no orientations. A host with none therefore
            // reads back with an empty, non-null association set.
            xmlWriter.WriteStartElement(LocationTagName);

            if (host.CameraOrientations != null && host.CameraOrientations.CameraOrientations != null)
            {
                foreach (var cameraOrientation in host.CameraOrientations.CameraOrientations)
                {
                    xmlWriter.WriteStartElement(CameraOrientationTagName);
                    // The orientation is written by ToString, which gives the member name for a
                    // defined value; ProcessXmlCameraOrientation parses it back with Enum.Parse.
                    xmlWriter.WriteElementString(OrientationTagName, cameraOrientation.CameraOrientation.ToString());
                    xmlWriter.WriteEndElement();
                }
            }

            xmlWriter.WriteEndElement();

            xmlWriter.WriteElementString(DiscoveryPortTagName, string.Empty, host.PairingPort.ToString(System.Globalization.CultureInfo.InvariantCulture));

            if (host.IpAddress != null)
            {
                xmlWriter.WriteElementString(IpAddressTagName, string.Empty, host.IpAddress.ToString());
            }
        }

        private static void WriteXmlOutdatedFile(XmlWriter xmlWriter, UpdateFile updateFile, OutdatedFiles.DownloadState downloadState)
        {
            xmlWriter.WriteStartElement(OutdatedFileTagName, string.Empty);

            // The state goes on the wrapper and the nested File element holds the file itself,
            // which is the order ReadOutdatedFiles reads them in.
            xmlWriter.WriteAttributeString(DownloadStateTagName, Enum.GetName(typeof(OutdatedFiles.DownloadState), downloadState));
            WriteXmlUpdateFile(xmlWriter, updateFile);

            xmlWriter.WriteEndElement();
        }

        private static void WriteXmlPatrollerApplicationContent(XmlWriter xmlWriter, PatrollerApplication application)
        {
            // Written as Id, RoleEndPoint, then KnownSharps, and ReadXmlApplication matches each
            // by name. SecurityCenterEndPoint and SharpsAddresses must not be null here.
            xmlWriter.WriteElementString(IdTagName, string.Empty, application.Id.ToString());
            xmlWriter.WriteElementString(RoleEndPointTagName, string.Empty, application.SecurityCenterEndPoint.ToString());
            WriteXmlKnownSharps(xmlWriter, application.SharpsAddresses);
        }

        private static void WriteXmlPatrollerHostContent(XmlWriter xmlWriter, PatrollerHost clientHost)
        {
            WriteXmlConnectedHosts(xmlWriter, clientHost.AttachedHosts);
        }

        private static void WriteXmlSharpHostContent(XmlWriter xmlWriter, SharpHost client)
        {
            // SerialNumber is written before the subtype content; ProcessXmlSharpHostContent reads
            // it wherever it appears before the Host closing tag.
            xmlWriter.WriteElementString(SerialNumberTagName, string.Empty, client.SerialNumber);
            if (client is MobileSharpHost)
            {
                WriteXmlMobileSharpHostContent(xmlWriter, client as MobileSharpHost);
            }
            else if (client is FixedSharpHost)
            {
                WriteXmlFixedSharpHostContent(xmlWriter, client as FixedSharpHost);
            }
        }

        private static void WriteXmlUpdateScope(XmlWriter xmlWriter, UpdateScope updateScope)
        {
            xmlWriter.WriteStartElement(UpdateScopeTagName, string.Empty);

            // The three scope settings are attributes, all required by ProcessXmlUpdateScope.
            // Manifests are written before hosts, though the reader accepts them in any order.
            xmlWriter.WriteAttributeString(ApplicationTypeTagName, Enum.GetName(typeof(ApplicationType), updateScope.ApplicationType));
            xmlWriter.WriteAttributeString(UpdateTypeTagName, Enum.GetName(typeof(UpdateType), updateScope.UpdateType));
            xmlWriter.WriteAttributeString(RequirePermissionTagName, updateScope.RequirePermission.ToString(System.Globalization.CultureInfo.InvariantCulture));

            foreach (var manifest in updateScope.Manifests)
            {
                WriteXmlManifest(xmlWriter, manifest);
            }

            foreach (var host in updateScope.Hosts)
            {
                WriteXmlHost(xmlWriter, host);
            }

            xmlWriter.WriteEndElement();
        }
        #endregion
    }
}
