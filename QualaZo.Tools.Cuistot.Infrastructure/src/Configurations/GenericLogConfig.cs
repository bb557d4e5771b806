/*
 * Supplies three shared log configurations, one each for error, informational and verbose logging,
 * each built lazily on first read of its property and then reused. Every configuration returns a
 * fixed LogLevel and inherits one timestamp rule from the shared base class.
 */
using QualaZo.Tools.Cuistot.Common.Enumerations;
using QualaZo.Tools.Cuistot.Common.Logging;
using System;
using System.Runtime.CompilerServices;

namespace QualaZo.Tools.Cuistot.Infrastructure.Configurations
{
	public static class GenericLogConfig
	{
		#region Properties

		public static ILogConfig ErrorLog => ErrorLevel.Value;
		public static ILogConfig InformationLog => InformationLevel.Value;
		public static ILogConfig VerboseLog => VerboseLevel.Value;

		#endregion

		#region Member Declarations

		/// <summary>
		/// Lazy&lt;T&gt; created this way is thread-safe by default, so concurrent first reads
		/// still construct only one instance per level.
		/// </summary>
		private static readonly Lazy<ErrorLogConfig> ErrorLevel = new Lazy<ErrorLogConfig>(() => new ErrorLogConfig());
		private static readonly Lazy<InformationLogConfig> InformationLevel = new Lazy<InformationLogConfig>(() => new InformationLogConfig());
		private static readonly Lazy<VerboseLogConfig> VerboseLevel = new Lazy<VerboseLogConfig>(() => new VerboseLogConfig());

		#endregion

		#region Private Classes
		internal class ErrorLogConfig : LogConfigBase
		{
			public override LogLevel GetLogLevel() => LogLevel.Error;
		}

		internal class InformationLogConfig : LogConfigBase
		{
			public override LogLevel GetLogLevel() => LogLevel.Informational;
		}

		internal class VerboseLogConfig : LogConfigBase
		{
			public override LogLevel GetLogLevel() => LogLevel.Verbose;
		}

		internal abstract class LogConfigBase : ILogConfig
		{
			public abstract LogLevel GetLogLevel();

			/// <summary>
			/// The time is read on each call, not stored, so one shared instance returns a fresh
			/// UTC time for every event.
			/// </summary>
			public DateTimeOffset GetTimeOfEvent() => DateTimeOffset.UtcNow;
		}
		#endregion
	}
}
