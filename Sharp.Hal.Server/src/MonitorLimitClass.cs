using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lantedor.Sharp.Hal
{
    /// <summary>
    /// Base class to define nodes' limit parameters.
    /// </summary>
    public abstract class NodeLimitClass
    {
        internal const String LoggerSource = "Sharp HAL";
        internal const String LoggerVerboseSource = LoggerSource + " (Verbose)";

        /// <summary>
        /// The specified name for the node limit. Used in Health Monitor log.
        /// </summary>
        public string LimitName { get; private set; }

        /// <summary>
        /// Name of the node associated with the limit. All node names are unique.
        /// </summary>
        public string NodeName { get; private set; }

        /// <summary>
        /// Defines the log level of the monitor.
        /// </summary>
        public LogLevel LogLevel { get; private set; }

        /// <summary>
        /// Defines the LED behavior when the monitoring of the nodes fails.
        /// </summary>
        public LedMode LedModeIfFail { get; private set; }

        /// <summary>
        /// Defines the action to be performed when the monitoring of the nodes fails.
        /// </summary>
        public FailAction RunIfFail { get; private set; }

        /// <summary>
        /// Defines the count of the failed monitoring.
        /// </summary>
        public uint FailCount { get; private set; }

        /// <summary>
        /// Defines the count of the action executions (retries).
        /// </summary>
        public uint RunCount { get; private set; }

        /// <summary>
        /// Defines the number of failed monitoring until action is preformed.
        /// Few of these variables at value 1 may cause the system to excessively reboot.
        /// Value of 0 is allowed but is equivalent to 1 and subject to be changed without warning.
        /// </summary>
        public uint FailsToRunAction { get; private set; }

        /// <summary>
        /// Defines the number maximum retries to perform an action for a node.
        /// </summary>
        public uint RunActionMaxRetries { get; private set; }

        /// <summary>
        /// Max limit for the reported node, string version.
        /// </summary>
        public abstract string MaxValue { get; }

        /// <summary>
        /// Min limit for the reported node, string version.
        /// </summary>
        public abstract string MinValue { get; }

        /// <summary>
        /// Checks a node against the limit.
        /// </summary>
        /// <param name="node">Node to be checked.</param>
        /// <returns>True if the check does not pass the limits.</returns>
        public abstract bool NodeCheckLimits(NodeClass node);

        /// <summary>
        /// Constructor of the NodeLimitClass class.
        /// </summary>
        /// <param name="limitName">The specified name for the node limit. Used in Health Monitor log.</param>
        /// <param name="nodeName">Name of the node associated with the limit. All node names are unique.</param>
        /// <param name="logLevel">Defines the log level of the monitor.</param>
        /// <param name="failsToRunAction">Defines the number of failed monitoring until action is performed.</param>
        /// <param name="ledModeIfFail">Defines the LED behavior when the monitoring of the nodes fails.</param>
        /// <param name="runIfFail">Defines the action to be performed when the monitoring of the nodes fails.</param>
        /// <param name="runActionMaxRetries">Defines the number maximum retries to perform an action for a node.</param>
        public NodeLimitClass(string limitName, string nodeName, LogLevel logLevel, uint failsToRunAction, LedMode ledModeIfFail, FailAction runIfFail, uint runActionMaxRetries)
        {
            LimitName = limitName;
            NodeName = nodeName;
            LogLevel = logLevel;
            LedModeIfFail = ledModeIfFail;
            RunIfFail = runIfFail;
            FailCount = 0;
            RunCount = 0;
            FailsToRunAction = failsToRunAction;
            RunActionMaxRetries = runActionMaxRetries;
        }

        /// <summary>
        /// Constructor of the NodeLimitClass class.
        /// </summary>
        public NodeLimitClass()
        {
            LimitName = "";
            NodeName = "";
            LogLevel = LogLevel.None;
            LedModeIfFail = LedMode.None;
            RunIfFail = FailAction.NoAction;
            FailCount = 0;
            RunCount = 0;
            FailsToRunAction = 3;
            RunActionMaxRetries = 0;
        }

        /// <summary>
        /// Increments the failed monitoring count.
        /// </summary>
        public void IncrementFailCount()
        {
            FailCount++;
        }

        /// <summary>
        /// Resets the failed monitoring count and the failed action count.
        /// </summary>
        public void ResetFailCount()
        {
            FailCount = 0;
            RunCount = 0;
        }

        /// <summary>
        /// Sets the failed monitoring count to indicate that the action was executed and avoid retrying it.
        /// </summary>
        public void SetFailCountToActionDone()
        {
            RunCount++;
        }

        /// <summary>
        /// Checks if a action should be run or not depending on the configured action retries value.
        /// </summary>
        /// <returns>True if the action should be run.</returns>
        public bool ShouldRunAction()
        {
            if (FailCount == 0)
            {
                return false;
            }

            if (RunActionMaxRetries != 0)
            {
                return RunCount < RunActionMaxRetries && FailCount % Math.Max(FailsToRunAction, 1u) == 0;
            }

            return FailCount % Math.Max(FailsToRunAction, 1u) == 0;
        }

        /// <summary>
        /// Verifies if a node is failing. Can be different from ShouldRunAction being true, since ShouldRunAction
        /// stops being <c>true</c> when the number of action (retry) exceed the configured max value.
        /// If <c>RunActionMaxRetries</c> is set to 0, it's the same has ShouldRunAction.
        /// </summary>
        /// <returns></returns>
        public bool IsFailActive()
        {
            return FailCount >= FailsToRunAction;
        }

        /// <summary>
        /// Checks the node against the limit and returns a string. 
        /// </summary>
        /// <param name="node">Node information to be checked against the limit.</param>
        /// <param name="separator">String to separate the output.</param>
        /// <returns>String of values separated by the defined separator.</returns>
        public string PrintNode(NodeClass node, string separator)
        {
            bool isFailing = NodeCheckLimits(node);
            StringBuilder builder = new StringBuilder();

            builder.Append(LimitName).Append(separator);
            builder.Append(NodeName).Append(separator);
            builder.Append(node.StrValue).Append(separator);
            builder.Append(MaxValue).Append(separator);
            builder.Append(MinValue).Append(separator);

            builder.Append(node.Status.ToString()).Append(separator);
            builder.Append(isFailing);

            return builder.ToString();
        }

        /// <summary>
        /// Finds a node limit by name in the list of nodes limits.
        /// </summary>
        /// <param name="nodes">List of nodes limits.</param>
        /// <param name="name">Name of the node limit to be found.</param>
        /// <param name="node">Node limit found (if not found output is an empty limit).</param>
        /// <returns>True if found, false if not found.</returns>
        public static bool FindNodeWithName(List<NodeLimitClass> nodes, string name, out NodeLimitClass node)
        {
            bool found = false;
            node = new NodeVersionLimit();

            int index = nodes.FindIndex(x => x.NodeName.Equals(name));

            if (index >= 0)
            {
                node = nodes[index];
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Uses the limit to print a string for each node and limit.
        /// </summary>
        /// <param name="nodes">Nodes to be printed.</param>
        /// <param name="nodesFailing">Nodes limit to be used for the printing.</param>
        /// <param name="log">Whether or not to log the information about the check.</param>
        /// <returns></returns>
        public static string PrintNodesCheck(List<NodeClass> nodes, List<NodeLimitClass> nodesFailing, bool log, string newLine)
        {
            StringBuilder builder = new StringBuilder();

            NodeClass node;
            bool valid;
            foreach (NodeLimitClass t in nodesFailing)
            {
                if (builder.Length > 0)
                {
                    builder.Append(newLine);
                }
                valid = NodeClass.FindNodeWithName(nodes, t.NodeName, out node);
                if (valid)
                {
                    builder.Append(t.LogNodeCheckFail(node, log));
                }
            }
             
            return builder.ToString();
        }

        /// <summary>
        /// Generates a string of information based on difference between a node value and its limit.
        /// Basically which of the limit that fail.
        /// </summary>
        /// <param name="node">Node information to be checked and printed.</param>
        /// <param name="log">Whether or not to log the information.</param>
        /// <returns>String of the checking of the node.</returns>
        public string LogNodeCheckFail(NodeClass node, bool log)
        {
            StringBuilder builder = new StringBuilder();

            if (node is NodeStatus)
            {
                if (LogLevel == LogLevel.Info || LogLevel == LogLevel.None)
                {
                    builder.Append("Health Monitor reports status: ");
                }
                else
                {
                    builder.Append("Health Monitor detected a bad status: ");
                }
            }
            else if (node is NodeValue)
            {
                builder.Append("Health Monitor detected a value out of bounds: ");
            }
            else if (node is NodeVersion)
            {
                builder.Append("Wrong firmware version: ");
            }

            builder.Append(LimitName);

            if (!(node is NodeVersion ))
            {
                builder.Append(string.Format(" ({0} consecutive fails)", FailCount));

                if (ShouldRunAction() && RunIfFail != FailAction.NoAction)
                {
                    builder.Append(string.Format(", will execute action: {0}", RunIfFail));
                }
            }
            builder.Append(string.Format(", Triggered by: {0}", node.Name)); 

            builder.Append(string.Format(", Value: {0}", node.StrValue));

            if (node is NodeStatus || MaxValue == MinValue)
            {
                builder.Append(string.Format(", should be: {0}", MaxValue));
            }
            else
            {
                builder.Append(string.Format(", should be between: {0} and {1}", MinValue, MaxValue));
            }

            if (log)
            {
                switch (LogLevel)
                {
                    case LogLevel.None:
                        break;
                    case LogLevel.Debug:
                        Log.LogDebug(LoggerVerboseSource, builder.ToString());
                        break;
                    case LogLevel.Info:
                        Log.LogInformation(LoggerSource, builder.ToString());
                        break;
                    case LogLevel.InfoWarning:
                        if (IsFailActive())
                        {
                            Log.LogWarning(LoggerSource, builder.ToString());
                        }
                        else
                        {
                            Log.LogInformation(LoggerSource, builder.ToString());
                        }
                        break;
                    case LogLevel.Warning:
                        Log.LogWarning(LoggerSource, builder.ToString());
                        break;
                    case LogLevel.Error:
                        Log.LogError(LoggerSource, builder.ToString(), null);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            return builder.ToString();
        }
    }

    /// <summary>
    /// Defines a version node limit (major.minor.build.revision format).
    /// </summary>
    class NodeVersionLimit : NodeLimitClass
    {
        /// <summary>
        /// Max version of the node in the major.minor.build.revision format, where each part can be 0 to 255.
        /// </summary>
        public Version MaxVer { get; private set; }

        /// <summary>
        /// Min version of the node in the major.minor.build.revision format, where each part can be 0 to 255.
        /// </summary>
        public Version MinVer { get; private set; }

        /// <summary>
        /// Constructor of the NodeVersionLimit class.
        /// </summary>
        /// <param name="limitName">The specified name for the node limit. Used in Health Monitor log.</param>
        /// <param name="nodeName">Name of the node associated with the limit. All node names are unique.</param>
        /// <param name="maxVersion">The version maximum allowed value</param>
        /// <param name="minVersion">The version minimum allowed value</param>
        /// <param name="logLevel">Defines the log level of the monitor.</param>
        /// <param name="failsToRunAction">Defines the number of failed monitoring until action is performed.</param>
        /// <param name="ledModeIfFail">Defines the LED behavior when the monitoring of the nodes fails.</param>
        /// <param name="runIfFail">Defines the action to be performed when the monitoring of the nodes fails.</param>
        /// <param name="runActionMaxRetries">Defines the number maximum retries to perform an action for a node.</param>
        public NodeVersionLimit(string limitName, string nodeName, Version maxVersion, Version minVersion, LogLevel logLevel, uint failsToRunAction, LedMode ledModeIfFail, FailAction runIfFail, uint runActionMaxRetries = 0) : base(limitName, nodeName, logLevel, failsToRunAction, ledModeIfFail, runIfFail, runActionMaxRetries)
        {
            MaxVer = maxVersion;

            if (maxVersion < minVersion)
            {
                Log.LogWarning(LoggerSource, "[NodeVersionLimit] Node: " + limitName + " min version is bigger than max version.");
                MinVer = Version.Parse("0.0.0.0");
            }
            else
            {
                MinVer = minVersion;
            }
            MaxValue = MaxVer.ToString();
            MinValue = MinVer.ToString();
        }

        /// <summary>
        /// Constructor of the NodeVersionLimit class.
        /// </summary>
        public NodeVersionLimit() : base()
        {
            MaxVer = Version.Parse("0.0.0.0");
            MaxValue = MaxVer.ToString();
            MinVer = Version.Parse("0.0.0.0");
            MinValue = MinVer.ToString();
        }

        /// <summary>
        /// Version maximum, string version.
        /// </summary>
        public override string MaxValue { get; }

        /// <summary>
        /// Version minimum, string version.
        /// </summary>
        public override string MinValue { get; }

        /// <summary>
        /// Checks if a node has a valid version, node method that returns true if the version is out of bounds of limits.
        /// </summary>
        /// <param name="node">Node with the version to be checked</param>
        /// <returns>True if the check does not pass the limits of version.</returns>
        public override bool NodeCheckLimits(NodeClass node)
        {
            bool failed = false;

            if (node.GetType() != typeof(NodeVersion))
            {
                Log.LogWarning(LoggerSource, "[NodeCheckLimits] Node: " + node.Name + " type does not match between node and limit.");
                return false;
            }

            NodeVersion nodeVer = (NodeVersion)node;
            if (nodeVer.Status == Status.Valid)
            {
                if (nodeVer.Ver > MaxVer || nodeVer.Ver < MinVer)
                {
                    failed = true;
                }
            }
            else if(nodeVer.Status != Status.NotKnown)
            {
                failed = true;
            }
                
            return failed;
        }
    }

    /// <summary>
    /// Defines an double value node limit.
    /// </summary>
    class NodeValueLimit : NodeLimitClass
    {
        /// <summary>
        /// Specifier that defines the converted string decimal place to be applied on.
        /// </summary>
        public const string Specifier = NodeValue.Specifier;

        /// <summary>
        /// Value maximum of the node.
        /// </summary>
        public Double MaxVal { get; private set; }

        /// <summary>
        /// Value minimum of the node.
        /// </summary>
        public Double MinVal { get; private set; }
    
        /// <summary>
        /// Constructor of the NodeValueLimit class.
        /// </summary>
        /// <param name="limitName">The specified name for the node limit. Used in Health Monitor log.</param>
        /// <param name="nodeName">Name of the node associated with the limit. All node names are unique.</param>
        /// <param name="maxValue">The value maximum allowed.</param>
        /// <param name="minValue">The value minimum allowed.</param>
        /// <param name="logLevel">Defines the log level of the monitor.</param>
        /// <param name="failsToRunAction">Defines the number of failed monitoring until action is performed.</param>
        /// <param name="ledModeIfFail">Defines the LED behavior when the monitoring of the nodes fails.</param>
        /// <param name="runIfFail">Defines the action to be performed when the monitoring of the nodes fails.</param>
        /// <param name="runActionMaxRetries">Defines the number maximum retries to perform an action for a node.</param>
        public NodeValueLimit(string limitName, string nodeName, Double maxValue, Double minValue, LogLevel logLevel, uint failsToRunAction, LedMode ledModeIfFail, FailAction runIfFail, uint runActionMaxRetries = 0) : base(limitName, nodeName, logLevel, failsToRunAction, ledModeIfFail, runIfFail, runActionMaxRetries)
        {
            MaxVal = maxValue;

            if (maxValue < minValue)
            {
                Log.LogWarning(LoggerSource, "[NodeValueLimit] Node: " + limitName + " min value is bigger than max value.");
                MinVal = 0.0;
            }
            else
            {
                MinVal = minValue;
            }
            MaxValue = MaxVal.ToString(Specifier);
            MinValue = MinVal.ToString(Specifier);
       }

        /// <summary>
        /// Constructor of the NodeValueLimit class.
        /// </summary>
        public NodeValueLimit() : base()
        {
            MaxVal = 0.0;
            MaxValue = MaxVal.ToString(Specifier);
            MinVal = 0.0;
            MinValue = MinVal.ToString(Specifier);
        }


        /// <summary>
        /// Value maximum, string version.
        /// </summary>
        public override string MaxValue { get; }

        /// <summary>
        /// Value minimum, string version.
        /// </summary>
        public override string MinValue { get; }

        /// <summary>
        /// Checks if a node has a valid value, node method that returns true if the value is out of bounds of limits.
        /// </summary>
        /// <param name="node">Node with the value to be checked</param>
        /// <returns>True if the check does not pass the limits of value.</returns>
        public override bool NodeCheckLimits(NodeClass node)
        {
            bool failed = false;

            if (node.GetType() != typeof(NodeValue))
            {
                Log.LogWarning(LoggerSource, "[NodeCheckLimits] Node: " + node.Name + " type does not match between node and limit.");
                return false;
            }

            NodeValue nodeVal = (NodeValue)node;
            if (nodeVal.Status != Status.NotKnown)
            {
                if (nodeVal.DblValue > MaxVal + System.Double.Epsilon || nodeVal.DblValue < MinVal - System.Double.Epsilon)
                {
                    failed = true;
                }
            }

            return failed;
        }
    }

    /// <summary>
    /// Defines a status node limit.
    /// </summary>
    class NodeStatusAlarm : NodeLimitClass
    {
        /// <summary>
        /// Expected value (status).
        /// </summary>
        public bool NormalStatus { get; private set; }

        /// <summary>
        /// Constructor of the NodeStatusAlarm class.
        /// </summary>
        /// <param name="limitName">The specified name for the node limit. Used in Health Monitor log.</param>
        /// <param name="nodeName">Name of the node associated with the limit. All node names are unique.</param>
        /// <param name="normalStatus">Normal value (status) expected.</param>
        /// <param name="logLevel">Defines the log level of the monitor.</param>
        /// <param name="failsToRunAction">Defines the number of failed monitoring until action is performed.</param>
        /// <param name="ledModeIfFail">Defines the LED behavior when the monitoring of the nodes fails.</param>
        /// <param name="runIfFail">Defines the action to be performed when the monitoring of the nodes fails.</param>
        /// <param name="runActionMaxRetries">Defines the number maximum retries to perform an action for a node.</param>
        public NodeStatusAlarm(string limitName, string nodeName, bool normalStatus, LogLevel logLevel, uint failsToRunAction, LedMode ledModeIfFail, FailAction runIfFail, uint runActionMaxRetries = 0) : base(limitName, nodeName, logLevel, failsToRunAction, ledModeIfFail, runIfFail, runActionMaxRetries)
        {
            NormalStatus = normalStatus;
            MaxValue = NormalStatus.ToString();
            MinValue = NormalStatus.ToString();
        }

        /// <summary>
        /// Constructor of the NodeStatus class.
        /// </summary>
        public NodeStatusAlarm() : base()
        {
            NormalStatus = false;
            MaxValue = NormalStatus.ToString();
            MinValue = NormalStatus.ToString();
        }

        /// <summary>
        /// Value maximum, string version.
        /// </summary>
        public override string MaxValue { get; }

        /// <summary>
        /// Value minimum, string version.
        /// </summary>
        public override string MinValue { get; }

        /// <summary>
        /// Checks if a node has a valid status, node method that returns true if the status is out of bounds of limits.
        /// </summary>
        /// <param name="node">Node with the version to be checked</param>
        /// <returns>True if the check does not pass the limits of status.</returns>
        public override bool NodeCheckLimits(NodeClass node)
        {
            bool failed = false;

            if (node.GetType() != typeof(NodeStatus))
            {
                Log.LogWarning(LoggerSource, "[NodeCheckLimits] Node: " + node.Name + " type does not match between node and limit.");
                return false;
            }

            NodeStatus nodeStat = (NodeStatus)node;
            if (nodeStat.Status != Status.NotKnown && nodeStat.BValue != NormalStatus)
            {
                failed = true;
            }

            return failed;
        }
    }
}
