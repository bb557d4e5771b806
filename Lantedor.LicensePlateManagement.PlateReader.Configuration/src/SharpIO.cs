namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    /// <summary>
    /// The inputs and outputs the unit's hardware has (Hardware.config).
    /// </summary>
    public class SharpIO
    {
        public int Inputs { get; set; }

        public int Outputs { get; set; }

        public override string ToString()
        {
            return $"{Inputs} inputs, {Outputs} outputs";
        }
    }
}
