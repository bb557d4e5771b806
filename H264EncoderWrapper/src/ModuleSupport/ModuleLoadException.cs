/*
 * Exception raised by Module1 when loading fails; it carries the message for the failed stage and
 * the underlying cause, and it can be serialized through its protected constructor.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace ModuleSupport
{
	[Serializable]
	internal class ModuleLoadException : Exception
	{
		/// <summary>
		/// Same text that ThrowNestedModuleLoadException passes when cleanup itself fails.
		/// </summary>
		public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

		protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
		{
		}

		public ModuleLoadException(string message) : base(message)
		{
		}
	}
}
