namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Constants
{
	/// <summary>
	/// Represents a static class defining generic media types.
	/// </summary>
	public static class MediaTypes
	{
		/// <summary>
		/// Represents a static class defining generic application media types.
		/// </summary>
		public static class Application
		{
			/// <summary>
			/// The content type prefix for application resources.
			/// </summary>
			public const string Prefix = "application/";

			/// <summary>
			/// Represents the media type JSON.
			/// </summary>
			public const string Json = "application/json";

			/// <summary>
			/// Represents the media usable for JSON patch operations.
			/// </summary>
			public const string JsonPatch = "application/json-patch+json";
		}
	}
}
