namespace Lantedor.Sharp.Hal.BladeRunner {
    public class ComponentLocation
    {
        /// <summary>
        /// Type of blade rakc
        /// </summary>
        public BladeRack BladeRack;

        /// <summary>
        /// Physical slot within blade rack
        /// </summary>
        public BladeSlot BladeSlot;

        /// <summary>
        /// Type of component within the slot
        /// </summary>
        public BladeComponent BladeComponent;

        /// <summary>
        /// Position of the component with regards to the chevrons
        /// </summary>
        public DevicePosition DevicePosition;

        public override string ToString()
        {
            return string.Format("{0}|{1}|{2}|{3}", BladeRack, BladeSlot, BladeComponent, DevicePosition);
        }
    }
}
