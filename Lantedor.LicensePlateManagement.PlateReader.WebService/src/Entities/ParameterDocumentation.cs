namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Entities
{
    internal class ParameterDocumentation
    {
        /// <summary>
        /// Gets or sets the name of the documented parameter.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the summary of the documented parameter.
        /// </summary>
        public string Summary { get; set; }
    }
}
