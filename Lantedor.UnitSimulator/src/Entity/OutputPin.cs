/*
 * Represents one numbered output of a simulated unit.
 */
namespace Lantedor.UnitSimulator.Entity
{
    public class OutputPin : Entity
    {
        public OutputPin(int outputNumber, Unit unit)
            : base(outputNumber, unit)
        {        
        }

    }
}
