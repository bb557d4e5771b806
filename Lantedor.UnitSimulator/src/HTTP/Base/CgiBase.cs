/*
 * Shared plumbing for the HTTP endpoint handlers. Each subclass parses a request in HandleRequest,
 * builds a command object and passes it through RaiseCommandReceived to the command handler given
 * at construction. The endpoint path comes from the CgiAttribute on the concrete class, and
 * diagnostic messages leave through LogEvent via the Log helpers.
 */
using System;
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Commands;

namespace Lantedor.UnitSimulator.Http.Base
{
    public abstract class CgiBase : ICgi
    {
        /// <summary>
        /// Set only by the constructor and not checked for null there; when it is null, every
        /// RaiseCommandReceived call throws.
        /// </summary>
        private readonly ICommandHandler m_commandHandler;

        public abstract void HandleRequest(HttpContext context);

        public event EventHandler<LogArgument> LogEvent;
        
        /// <summary>
        /// Retrieve the path handled by the Cgi
        /// </summary>
        public string Path
        {
            get
            {
                // Reflection runs on the runtime type with inherit set to true, so an attribute
                // declared on a base class also counts. The first CgiAttribute found wins, and a
                // class without one yields an empty string.
                Object[] attrs = GetType().GetCustomAttributes(typeof(CgiAttribute), true);
                if (attrs != null)
                {
                    foreach (Attribute attr in attrs)
                    {
                        CgiAttribute cgiAttr = attr as CgiAttribute;
                        if (cgiAttr != null)
                        {
                            return cgiAttr.Path;
                        }
                    }
                }
                return string.Empty;
            }
        }

        protected void Log(string text)
        {
            Log(text, LogArgumentSeverity.Information);
        }

        protected void Log(string text, LogArgumentSeverity severity)
        {
            Log(text, string.Empty, severity, null);
        }

        protected void Log(string text, string details, LogArgumentSeverity severity, Exception innerException)
        {
            // Every Log overload ends here, and with no subscriber the message is dropped.
            if (LogEvent != null)
            {
                LogEvent(this, new LogArgument(text, details, severity, innerException));
            }
        }

        protected CgiBase(ICommandHandler commandHandler)
        {
            m_commandHandler = commandHandler;
        }

        /// <summary>
        /// Passes the command to the command handler if it was set
        /// </summary>
        protected void RaiseCommandReceived(ICommand command)
        {
            if (m_commandHandler != null)
            {
                m_commandHandler.HandleCommand(command);
            }
            else
            {
                throw new NotImplementedException("CommandHandler was not set for this CGI.");
            }
        }
    }
}
