/*
 * Debug and user commands: methods marked [DebugMethod] (and [UserCommand] for the user command
 * list) that a log listener can list and invoke through their logger; while one runs, what it
 * writes to DebugMethodContext.Output is its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Lantedor.Diagnostics.Logging.Core;

namespace Lantedor.Diagnostics.Logging
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class DebugMethodAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public bool IsHidden { get; set; }
        public bool IsSecured { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class UserCommandAttribute : Attribute
    {
        public string Category { get; private set; }

        public UserCommandAttribute(string category)
        {
            Category = category;
        }
    }

    public static class DebugMethodContext
    {
        [ThreadStatic]
        private static StringBuilder s_output;

        /// <summary>
        /// Where the running debug method writes its result.
        /// </summary>
        public static StringBuilder Output
        {
            get { return s_output ?? (s_output = new StringBuilder()); }
        }

        internal static StringBuilder Swap(StringBuilder output)
        {
            var previous = s_output;
            s_output = output;
            return previous;
        }

        public static void SubscribeLogger(LogSeverity logSeverity, string loggerName)
        {
            var listener = LogListenerContext.Current;
            if (listener != null)
            {
                listener.SubscribeLogger(logSeverity, loggerName);
            }
        }

        public static void UnsubscribeLogger(LogSeverity logSeverity, string loggerName)
        {
            var listener = LogListenerContext.Current;
            if (listener != null)
            {
                listener.UnsubscribeLogger(logSeverity, loggerName);
            }
        }
    }

    public class CommandMethodInfo
    {
        public MethodInfo Method { get; private set; }
        public string MethodName { get; private set; }
        public string DisplayName { get; private set; }
        public string Description { get; private set; }
        public bool IsHidden { get; private set; }
        public bool IsSecured { get; private set; }
        public string LoggerName { get; private set; }

        public CommandMethodInfo(MethodInfo method, DebugMethodAttribute attribute, string loggerName)
        {
            Method = method;
            MethodName = method.Name;
            DisplayName = attribute.DisplayName ?? method.Name;
            Description = attribute.Description;
            IsHidden = attribute.IsHidden;
            IsSecured = attribute.IsSecured;
            LoggerName = loggerName;
        }

        internal static List<CommandMethodInfo> GetDebugMethods(Type type, BindingFlags kind, bool secureContext, string loggerName)
        {
            var result = new List<CommandMethodInfo>();
            foreach (var method in type.GetMethods(kind | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy))
            {
                var attribute = (DebugMethodAttribute)Attribute.GetCustomAttribute(method, typeof(DebugMethodAttribute));
                if (attribute != null && (secureContext || !attribute.IsSecured))
                {
                    result.Add(new CommandMethodInfo(method, attribute, loggerName));
                }
            }

            return result;
        }

        internal static string Invoke(Type type, object instance, BindingFlags kind, string methodName, bool secureContext, object[] args)
        {
            var command = GetDebugMethods(type, kind, secureContext, null).FirstOrDefault(item => item.MethodName == methodName);
            if (command == null)
            {
                return string.Empty;
            }

            var previous = DebugMethodContext.Swap(new StringBuilder());
            try
            {
                var parameters = command.Method.GetParameters();
                var callArgs = new object[parameters.Length];
                for (var i = 0; i < parameters.Length; i++)
                {
                    var arg = args != null && i < args.Length ? args[i] : (parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null);
                    callArgs[i] = arg == null || parameters[i].ParameterType.IsInstanceOfType(arg)
                        ? arg
                        : Convert.ChangeType(arg, parameters[i].ParameterType);
                }

                var result = command.Method.Invoke(instance, callArgs);
                var output = DebugMethodContext.Output;
                if (result != null)
                {
                    output.Append(result);
                }

                return output.ToString();
            }
            finally
            {
                DebugMethodContext.Swap(previous);
            }
        }
    }

    public class UserCommandInfo
    {
        public string Name { get; private set; }
        public List<CommandMethodInfo> Methods { get; private set; }

        public UserCommandInfo(string name, List<CommandMethodInfo> methods)
        {
            Name = name;
            Methods = methods;
        }
    }
}
