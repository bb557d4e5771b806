/*
 * Reads the system clock afresh on every UtcNow access, returning UTC time.
 */
using System;

using QualaZo.Tools.Cuistot.Common.BasicProviders;

namespace QualaZo.Tools.Cuistot.Infrastructure.Implementations
{
	public class DateTimeProvider : IDateTimeProvider
	{
		public DateTimeOffset UtcNow
		{
			get { return DateTimeOffset.UtcNow; }
		}
	}
}
