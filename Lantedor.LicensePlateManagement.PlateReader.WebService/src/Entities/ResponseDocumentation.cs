namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Entities
{
    internal class ResponseDocumentation
    {
        /// <summary>
        /// Gets or sets the summary of the response.
        /// </summary>
        public string Summary { get; set; }
    }
}
