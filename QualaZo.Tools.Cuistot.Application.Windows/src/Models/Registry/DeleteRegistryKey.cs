/*
 * Instruction that deletes a named registry value under a subkey, skipping targets whose subkey is
 * reported absent. ExecuteAsync resolves the name, subkey, hive and all-users flag. For each
 * target it sends an existence check for the subkey and, if the subkey exists, a
 * RegistryDeleteValueRequest carrying the name, tracing before and after. With the CurrentUser
 * hive and the flag set, the hive becomes Users and each user name from RegistryGetAllUsersRequest
 * is prefixed to the subkey; otherwise a single pass uses the subkey unchanged.
 */
using System.Collections.Generic;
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
    ///     The class DeleteRegistryKey.
    /// </summary>
    /// <seealso cref="BaseInstruction" />
    public class DeleteRegistryKey : BaseInstruction
    {
        [VectorSpec("The registry hive root of the subkey.", "Hive", false)]
        public IVariableVector<Hive> Hive { get; }
        /// <summary>
        /// Sent as Name in the delete request. Only the subkey's existence is checked beforehand,
        /// not whether this named entry exists.
        /// </summary>
        [VectorSpec("The name of the key to delete.", "Name", false)]
        public IVariableVector<string> Name { get; }
        [VectorSpec("The subkey path.", "SubKey", false)]
        public IVariableVector<string> SubKey { get; }
        [VectorSpec("A bool that will apply the registry change for all users if the selected Hive is CurrentUser", true, "false", false, "ApplyForAllUsers")]
        public IVariableVector<bool> ApplyForAllUsers { get; }

        private readonly IMediator m_mediator;

        public DeleteRegistryKey(int entityId, string description, 
            IVariableVector<Hive> hive, 
            IVariableVector<string> subKey,
            IVariableVector<string> name,
            IVariableVector<bool> applyForAllUsers,
            IMediator mediator)
            : base(entityId, description)
        {
            m_mediator = mediator;
            Name = name;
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
            var name = await Name.GetValueAsync(executionContext).ConfigureAwait(false);
            var subKey = await SubKey.GetValueAsync(executionContext).ConfigureAwait(false);
            // Saved before the loop because subKey is reassigned for each user; each per-user path
            // must be built from this original, or the prefixes would accumulate.
            var originalSubKey = subKey;
            var hive = await Hive.GetValueAsync(executionContext).ConfigureAwait(false);
            var applyForAllUsers = await ApplyForAllUsers.GetValueAsync(executionContext).ConfigureAwait(false);
            // True only for CurrentUser combined with the flag; for any other hive the flag has no
            // effect.
            var changeHiveAndSubkey = hive == Application.Enumerations.Hive.CurrentUser && applyForAllUsers;
            var listAllUser = new List<string>();

            if (changeHiveAndSubkey)
            {
                hive = Application.Enumerations.Hive.Users;
                listAllUser = await m_mediator.Send(new RegistryGetAllUsersRequest()).ConfigureAwait(false);
            }
            else
                listAllUser.Add("CurrentUser");

            // For a single target the list holds the placeholder "CurrentUser" only so that the
            // loop runs once; the entry is not used, because changeHiveAndSubkey is false. An
            // empty user list in the all-users case means no deletes are sent.
            foreach (var user in listAllUser)
            {
                // Example: user "u2" and subkey "Software\App" give "u2\Software\App" under the
                // Users hive.
                if (changeHiveAndSubkey)
                    subKey = user + "\\" + originalSubKey;
                
                var subKeyExists = await m_mediator.Send(new RegistryCheckSubkeyExistsRequest()
                {
                    Hive = hive,
                    SubKey = subKey
                }).ConfigureAwait(false);

                // A missing subkey is traced and skipped without a delete request; continue only
                // moves to the next user, so the remaining targets are still processed.
                if (!subKeyExists)
                {
                    executionContext.Trace($"'{hive}\\{subKey}\\' SubKey is already deleted. No further actions needed.");
                    continue;
                }

                executionContext.Trace($"'{hive}\\{subKey}\\{name}' key will be deleted.");

                await m_mediator.Send(new RegistryDeleteValueRequest()
                {
                    Hive = hive,
                    SubKey = subKey,
                    Name = name
                }).ConfigureAwait(false);

                executionContext.Trace($"'{hive}\\{subKey}\\{name}' key has been deleted.");
            }
        }
    }
}
