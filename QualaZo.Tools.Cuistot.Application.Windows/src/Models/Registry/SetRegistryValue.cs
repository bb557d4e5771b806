/*
 * Instruction that writes a registry value of a given kind, first logging the previous value when
 * its subkey exists. ExecuteAsync resolves all six inputs from the execution context and decides
 * the targets. With the CurrentUser hive and the all-users flag, it switches to the Users hive and
 * calls SetRegistryValueInternal once for each user name returned by RegistryGetAllUsersRequest.
 * Otherwise it calls it once with the inputs as given. SetRegistryValueInternal checks the subkey,
 * reads and traces the old value when the subkey exists, then sends RegistrySetValueRequest and
 * traces the new value.
 */
using System.Threading.Tasks;

using MediatR;

using QualaZo.Tools.Cuistot.Application.Enumerations;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Windows.Requests.Registry;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;

namespace QualaZo.Tools.Cuistot.Application.Windows.Models.Registry
{
    /// <summary>
    ///     The class SetRegistryValue.
    /// </summary>
    /// <seealso cref="BaseInstruction" />
    public class SetRegistryValue : BaseInstruction
    {
        [VectorSpec("The registry hive root of the subkey.", "Hive", false)]
        public IVariableVector<Hive> Hive { get; }
        [VectorSpec("The name of the key to set.", "Name", false)]
        public IVariableVector<string> Name { get; }
        [VectorSpec("The subkey path.", "SubKey", false)]
        public IVariableVector<string> SubKey { get; }
        /// <summary>
        /// Resolved as a string and passed unchanged into the object-typed Value of the set
        /// request, together with ValueKind; no conversion happens in this class.
        /// </summary>
        [VectorSpec("The value to set to the Key.", "Value", false)]
        public IVariableVector<string> Value { get; }
        [VectorSpec("The value kind of the key.", "ValueKind", false)]
        public IVariableVector<ValueKind> ValueKind { get; }
        [VectorSpec("A bool that will apply the registry change for all users if the selected Hive is CurrentUser", true, "false", false, "ApplyForAllUsers")]
        public IVariableVector<bool> ApplyForAllUsers { get; }

        private readonly IMediator m_mediator;

        public SetRegistryValue(int entityId, string description, 
            IVariableVector<Hive> hive,
            IVariableVector<string> subKey, 
            IVariableVector<string> name, 
            IVariableVector<string> value, 
            IVariableVector<ValueKind> valueKind,
            IVariableVector<bool> applyForAllUsers,
            IMediator mediator)
            : base(entityId, description)
        {
            m_mediator = mediator;
            Name = name;
            Value = value;
            ValueKind = valueKind;
            Hive = hive;
            SubKey = subKey;
            ApplyForAllUsers = applyForAllUsers;
        }

        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            var subKey = await SubKey.GetValueAsync(executionContext).ConfigureAwait(false);
            var name = await Name.GetValueAsync(executionContext).ConfigureAwait(false);
            var value = await Value.GetValueAsync(executionContext).ConfigureAwait(false);
            var valueKind = await ValueKind.GetValueAsync(executionContext).ConfigureAwait(false);
            var hive = await Hive.GetValueAsync(executionContext).ConfigureAwait(false);
            var applyForAllUsers = await ApplyForAllUsers.GetValueAsync(executionContext).ConfigureAwait(false);
            
            // Unlike the subkey and delete instructions, no placeholder list is built here: the
            // flag branch loops over the users, and the other branch makes one direct call. subKey
            // is never reassigned, so each concatenation starts from the original path. Example:
            // user "u1" and subkey "Software\App" give "u1\Software\App" under Users. An empty
            // user list means no value is written.
            if (hive == Application.Enumerations.Hive.CurrentUser && applyForAllUsers)
            {
                hive = Application.Enumerations.Hive.Users;
                var listAllUsers = await m_mediator.Send(new RegistryGetAllUsersRequest()).ConfigureAwait(false);

                foreach (var user in listAllUsers)
                    await SetRegistryValueInternal(executionContext, hive, user + "\\" + subKey, name, value, valueKind).ConfigureAwait(false);
            }
            else
            {
                await SetRegistryValueInternal(executionContext, hive, subKey, name, value, valueKind).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Handles one target. The set request is sent whether or not the subkey exists; the
        /// existence check only decides which trace is written and whether the old value is read
        /// first.
        /// </summary>
        private async Task SetRegistryValueInternal(IInstructionExecutionContext executionContext, Hive hive, string subKey, string name, string value, ValueKind valueKind)
        {   
            var keyExists = await m_mediator.Send(new RegistryCheckSubkeyExistsRequest()
            {
                Hive = hive,
                SubKey = subKey
            }).ConfigureAwait(false);

            if (keyExists)
            {
                var oldValue = await m_mediator.Send(new RegistryGetSubkeyValueRequest()
                {
                    Hive = hive,
                    SubKey = subKey,
                    Name = name
                }).ConfigureAwait(false);

                // A null read result is shown as <IS NULL>, so the trace tells it apart from an
                // empty value, which would appear as ''.
                executionContext.Trace($"'{hive}\\{subKey}\\{name}' current value is '{oldValue ?? "<IS NULL>"}'.");
            }
            else
            {
                executionContext.Trace($"'{hive}\\{subKey}\\{name}' value does not exist. Value will be created.");
            }

            executionContext.Trace($"'{hive}\\{subKey}\\{name}' value will be set.");

            // The set request is sent after the tracing on both paths, so an absent subkey still
            // gets a write attempt rather than being skipped.
            await m_mediator.Send(new RegistrySetValueRequest()
            {
                Hive = hive,
                SubKey = subKey,
                Name = name,
                Value = value,
                ValueKind = valueKind
            }).ConfigureAwait(false);

            // Traces the requested value and kind as given to the request, not a value read back
            // afterwards.
            executionContext.Trace($"'{hive}\\{subKey}\\{name}' new value is now '{value}' and of kind '{valueKind}'.");
        }
    }
}
