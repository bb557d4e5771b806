/*
 * Returns a freshly generated random GUID on every read of NewId.
 */
using System;

using QualaZo.Tools.Cuistot.Common.BasicProviders;

namespace QualaZo.Tools.Cuistot.Infrastructure.Implementations
{
	public class UniqueIdProvider : IUniqueIdProvider
	{
		public Guid NewId
		{
			get { return Guid.NewGuid(); }
		}
	}
}
