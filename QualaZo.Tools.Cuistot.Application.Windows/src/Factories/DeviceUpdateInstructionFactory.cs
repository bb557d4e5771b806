/*
 * Builds a DeviceUpdate instruction from a dictionary of named string arguments. CreateInstruction
 * fetches the vector specifications for DeviceUpdate and checks the arguments against them. It
 * then reads three values by name, each as the type given in the first generic argument, and
 * passes them with the stored mediator to the DeviceUpdate constructor. The specifications are
 * fetched first because the check and every read take them as input.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Factories;
using QualaZo.Tools.Cuistot.Application.Windows.Models.Device;
using MediatR;
using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Windows.Factories
{
    /// <summary>
    /// Provides a way to create a new DeviceUpdate instruction from an argument dictionary.
    /// </summary>
    public class DeviceUpdateInstructionFactory : InstructionFactory // Don't change name, it's used with reflection
    {
        /// <summary>
        /// The MediatR mediator.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="mediator">The MediatR mediator.</param>
        public DeviceUpdateInstructionFactory(IMediator mediator)
        {
            // The one mediator given here is passed on to every instruction this factory creates.
            m_mediator = mediator;
        }
        public override IInstruction CreateInstruction(
            int id,
            string instructionDisplayName,
            IDictionary<string, string> arguments)
        {
            var vectorSpecifications = InstructionFactoryHelpers.GetVectorSpecifications<DeviceUpdate>();

            InstructionFactoryHelpers.CheckFactoryArguments<DeviceUpdate>(vectorSpecifications, arguments);

            var osBitsPlatform = InstructionFactoryHelpers.GetVariableVector<Enumerations.OsBitsPlatform, DeviceUpdate>(vectorSpecifications, arguments, "OsBitsPlatform");
            var deviceId = InstructionFactoryHelpers.GetVariableVector<string, DeviceUpdate>(vectorSpecifications, arguments, "DeviceId");
            var driverPath = InstructionFactoryHelpers.GetVariableVector<string, DeviceUpdate>(vectorSpecifications, arguments, "DriverPath");

            // deviceId and driverPath are both strings, so swapping them in this positional call
            // would still compile; osBitsPlatform is read first but passed after them.
            return new DeviceUpdate(
                id,
                instructionDisplayName,
                deviceId,
                driverPath,
                osBitsPlatform,
                m_mediator);
        }
    }
}
