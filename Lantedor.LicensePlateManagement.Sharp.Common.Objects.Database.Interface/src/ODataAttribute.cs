using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface
{
	/// <summary>
	/// This attribute is used to tell which fields can be filtered within the <see cref="Plate"/> type
	/// </summary>
	public class ODataFilterableAttribute : Attribute
	{
	}

	/// <summary>
	/// This attribute is used to tell which fields can be selected within the <see cref="Plate"/> type
	/// </summary>
	public class ODataSelectionableAttribute : Attribute
	{
	}
}
