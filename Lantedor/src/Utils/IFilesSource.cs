using System.Collections;
using System.Collections.Generic;

namespace Lantedor.Utils
{
	/// <summary>
	/// Defines the basic interface of object that gather Files
	/// </summary>
	public interface IFilesSource
	{
		/// <summary>
		/// Enumerates the files contain in the source
		/// </summary>
		IEnumerable<string> Files
		{
			get;
		}
	}
}
