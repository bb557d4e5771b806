using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lantedor.Sharp.Hal
{
    /// <summary>
    /// Base class to define nodes' information.
    /// </summary>
    public abstract class NodeClass
    {
        /// <summary>
        /// Node Name. All node names are unique.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Interface type.
        /// </summary>
        public Interface Interf { get; private set; }

        /// <summary>
        /// Information origin.
        /// </summary>
        public Source Source { get; private set; }

        /// <summary>
        /// Information type.
        /// </summary>
        public Info Info { get; private set; }

        /// <summary>
        /// Status of the monitoring of this node.
        /// </summary>
        public Status Status { get; private set; }

        /// <summary>
        /// String version of the node value.
        /// </summary>
        public abstract string StrValue { get; }

        /// <summary>
        /// Value of the node.
        /// </summary>
        public abstract Object Value { get; protected internal set; }

        /// <summary>
        /// Constructor of the NodeClass class.
        /// </summary>
        /// <param name="interf"></param>
        /// <param name="source"></param>
        /// <param name="info"></param>
        /// <param name="status"></param>
        public NodeClass(Interface interf, Source source, Info info, Status status)
        {
            Name = interf + "_" + source + "_" + info;
            Interf = interf;
            Source = source;
            Info = info;
            Status = status;
        }

        /// <summary>
        /// Constructor of the NodeClass class.
        /// </summary>
        public NodeClass()
        {
            Name = "";
            Interf = Interface.None;
            Source = Source.None;
            Info = Info.None;
            Status = Status.NotValid;
        }

        /// <summary>
        /// Converts the information of the node to a sequential string.
        /// </summary>
        /// <param name="separator"></param>
        /// <returns>Node information. If <c>Status</c> is <c>Status.Valid</c>: name + separator + value.
        /// If <c>Status</c> is not <c>Status.Valid</c>: name + separator.</returns>
        public string ToString(string separator)
        {
            StringBuilder builder = new StringBuilder();

            builder.Append(Name).Append(separator);

            if (Status == Status.Valid)
            {
                builder.Append(StrValue);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Finds a node by name in the list of nodes.
        /// </summary>
        /// <param name="nodes">List of nodes.</param>
        /// <param name="name">Name of the node to be found.</param>
        /// <param name="node">Node found (if not found output is an empty node).</param>
        /// <returns>True if found, false if not found.</returns>
        public static bool FindNodeWithName(List<NodeClass> nodes, string name, out NodeClass node)
        {
            bool found = false;
            node = new NodeValue();

            int index = nodes.FindIndex(x => x.Name.Equals(name));

            if (index >= 0)
            {
                node = nodes[index];
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Converts a nodes list to a sequential strings list.
        /// </summary>
        /// <param name="nodesList">Nodes list.</param>
        /// <param name="separator">Separator used to cancatenate strings.</param>
        /// <param name="newLine">New line used between strings.</param>
        /// <returns>The sequential strings list.</returns>
        public static string PrintList(List<NodeClass> nodesList, string separator, string newLine)
        {
            StringBuilder builder = new StringBuilder();

            foreach (NodeClass node in nodesList)
            {
                if (builder.Length > 0)
                {
                    builder.Append(newLine);
                }
                builder.Append(node.ToString(separator));
            }

            return builder.ToString();
        }
    }

    /// <summary>
    /// Defines a version information (as major.minor.build.revision).
    /// Value is System.Version.
    /// </summary>
    class NodeVersion : NodeClass
    {
        /// <summary>
        /// Version of the node in the major.minor.build.revision format, where each part can be 0 to 255.
        /// </summary>
        public Version Ver { get; private set; }

        /// <summary>
        /// Constructor of the version class.
        /// </summary>
        /// <param name="interf"></param>
        /// <param name="source"></param>
        /// <param name="info"></param>
        /// <param name="ver"></param>
        /// <param name="status"></param>
        public NodeVersion(Interface interf, Source source, Info info, Version ver, Status status) : base(interf, source, info, status)
        {
            Ver = ver;
            Value = ver;
            StrValue = Ver.ToString();
        }

        /// <summary>
        /// Constructor of the version class.
        /// </summary>
        public NodeVersion() : base()
        {
            Ver = Version.Parse("0.0.0.0");
            Value = null;
            StrValue = Ver.ToString();
        }

        /// <summary>
        /// String version of the version value.
        /// </summary>
        public override string StrValue { get; }

        /// <summary>
        /// Version number of the node.
        /// </summary>
        public sealed override Object Value { get; protected internal set; }

        /// <summary>
        /// Parses a <c>System.Version</c> into a version success status meta-information.
        /// </summary>
        /// <param name="version">version string.</param>
        /// <param name="statusInput">status.</param>
        /// <param name="statusOutput">status param.</param>
        /// <returns>Parsed version.</returns>
        public static Version ParseVersion(Version version, Status statusInput, out Status statusOutput)
        {
            Version ver;
            try
            {
                ver = version;
                statusOutput = statusInput;
            }
            catch
            {
                ver = Version.Parse("0.0.0");
                statusOutput = Status.NotValid;
            }
            return ver;
        }

        /// <summary>
        /// Parses a string into a version success status meta-information.
        /// </summary>
        /// <param name="version">version string.</param>
        /// <param name="statusInput">status.</param>
        /// <param name="statusOutput">status param.</param>
        /// <returns>Parsed version.</returns>
        public static Version ParseVersion(String version, Status statusInput, out Status statusOutput)
        {
            Version ver;
            try
            {
                ver = Version.Parse(version);
                statusOutput = statusInput;
            }
            catch
            {
                ver = Version.Parse("0.0.0.0");
                statusOutput = Status.NotValid;
            }
            return ver;
        }
    }

    /// <summary>
    /// Defines an double value.
    /// </summary>
    class NodeValue : NodeClass
    {
        /// <summary>
        /// Value of the node.
        /// </summary>
        public double DblValue { get; private set; }

        /// <summary>
        /// Specifier that defines the converted string decimal place to be applied on.
        /// </summary>
        public const string Specifier = "F3";

        /// <summary>
        /// Constructor of the NodeValue class.
        /// </summary>
        /// <param name="interf"></param>
        /// <param name="source"></param>
        /// <param name="info"></param>
        /// <param name="val"></param>
        /// <param name="status"></param>
        public NodeValue(Interface interf, Source source, Info info, Double val, Status status) : base(interf, source, info, status)
        {
            DblValue = val;
            Value = val;
            StrValue = DblValue.ToString(Specifier); 
        }

        /// <summary>
        /// Constructor of the NodeValue class.
        /// </summary>
        public NodeValue() : base()
        {
            DblValue = 0.0;
            Value = null;
            StrValue = DblValue.ToString(Specifier); 
        }

        /// <summary>
        /// String version of the nodes value.
        /// </summary>
        public override string StrValue { get; }

        /// <summary>
        /// Value of the node.
        /// </summary>
        public sealed override Object Value { get; protected internal set; }
    }

    /// <summary>
    /// Defines a status information.
    /// Value is bool.
    /// </summary>
    class NodeStatus : NodeClass
    {
        /// <summary>
        /// Boolean value of the node.
        /// </summary>
        public bool BValue { get; private set; }

        /// <summary>
        /// Constructor of the NodeStatus class.
        /// </summary>
        /// <param name="interf"></param>
        /// <param name="source"></param>
        /// <param name="info"></param>
        /// <param name="stat"></param>
        /// <param name="status"></param>
        public NodeStatus(Interface interf, Source source, Info info, bool stat, Status status) : base(interf, source, info, status)
        {
            BValue = stat;
            Value = stat;
            StrValue = BValue.ToString();
        }

        /// <summary>
        /// Constructor of the NodeStatus class.
        /// </summary>
        public NodeStatus() : base()
        {
            BValue = false;
            Value = null;
            StrValue = BValue.ToString();
        }

        /// <summary>
        /// String version of the node status value.
        /// </summary>
        public override string StrValue { get; }

        /// <summary>
        /// Node status value.
        /// </summary>
        public sealed override Object Value { get; protected internal set; }
    }
}
