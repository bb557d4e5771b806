using System;
using System.Text.RegularExpressions;

namespace Lantedor.Configuration.Settings.Sections
{
    /// <summary>
    /// A standardized <see cref="ConfigurationSection"/> to handle errors. 
    /// </summary>
    [ConfigurationClass(DefaultName = "errorHandling")]
    public class ErrorHandlingSection
    {
        /// <summary>
        /// Gets or sets a boolean value that indicates whether to compress the dump file.
        /// </summary>
        [ConfigurationProperty(Name = "CompressDump", DefaultValue = true)]
        public bool CompressDump { get; set; }

        /// <summary>
        /// Gets or sets a boolean value that indicates whether to copy lantedor framework (dll) to the directory of the dump.
        /// </summary>
        [ConfigurationProperty(Name = "CopyFrameworkDlls", DefaultValue = true)]
        public bool CopyFrameworkDlls { get; set; }

        /// <summary>
        /// Gets or sets a boolean value that indicates whether to delay the dump writing after an unhandled exception is generated.
        /// </summary>
        [ConfigurationProperty(Name = "DumpTimeout", DefaultValue = true, IsRequired = false)]
        public bool DumpTimeout { get; set; }

        /// <summary>
        /// Gets or sets a boolean value that indicates whether to write a dump when the application crashes. 
        /// </summary>
        [ConfigurationProperty(Name = "EnableDump", DefaultValue = true, IsRequired = false)]
        public bool EnableDump { get; set; }

        /// <summary>
        /// Gets or sets the raw string that represents the dumps path before expansion.
        /// </summary>
        [ConfigurationProperty(Name = "Location", DefaultValue = @"<CommonApplicationData>\Dumps", IsRequired = false)]
        public string UnresolvedLocation { get; set; }

        /// <summary>
        /// Gets the name of the directory where dump files are written.
        /// </summary>
        public string Location
        {
            get
            {
                if (!string.IsNullOrEmpty(UnresolvedLocation))
                {
                    // Expand special folder.
                    Match match = Regex.Match(UnresolvedLocation, @"^<(\w+)>.*");
                    if (match.Success)
                    {
                        try
                        {
                            string specialFolderName = match.Groups[1].Value;
                            var folder = (Environment.SpecialFolder)Enum.Parse(typeof(Environment.SpecialFolder), specialFolderName, true);

                            return Regex.Replace(UnresolvedLocation, @"^<(\w+)>", Environment.GetFolderPath(folder));
                        }
                        catch
                        {

                        }
                    }
                }

                return UnresolvedLocation;
            }
            set
            {
                UnresolvedLocation = value;
            }
        }

        /// <summary>
        /// Gets or sets the number of megabytes to limit the dump file to apply the ring buffer.
        /// </summary>
        [ConfigurationProperty(Name = "MaximumDumpsSpaceInMb", DefaultValue = 0, IsRequired = false)]
        public int MaximumDumpsSpaceInMb { get; set; }

        /// <summary>
        /// Gets or sets the delay in millisecond before a new dump can be written. 
        /// </summary>
        [ConfigurationProperty(Name = "MinimumDelayBetweenTwoDumps", DefaultValue = 2 * 60 * 1000, IsRequired = false)]
        public int MinimumDelayBetweenTwoDumps { get; set; }

        /// <summary>
        /// Gets or sets the free disk size in megabytes available on the system to create the dump.
        /// </summary>
        [ConfigurationProperty(Name = "MinimumFreeSpaceInMb", DefaultValue = 16 * 1024, IsRequired = false)]
        public int MinimumFreeSpaceInMb { get; set; }
    }
}
