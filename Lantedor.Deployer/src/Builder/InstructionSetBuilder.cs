using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Instructions;
using Lantedor.Deployer.Runtime;

namespace Lantedor.Deployer.Builder
{
    internal static class InstructionSetBuilder
    {
        #region Consts

        public const string CuistotServiceName = "LantedorCuistot";
        public const string LoggerServiceName = "LantedorLogger";
        public const string PlateReaderServiceName = "LantedorPlateReader";
        public const string PortalServiceName = "LantedorPortal";
        public const string SharpHalServiceName = "SharpHal";
        public const string UpdaterServiceName = "LantedorUpdater";
        #endregion Consts

        #region Public Static Methods

        public static InstructionSet Build(UpgradeType upgradeType, ContextState contextState)
        {
            switch (upgradeType)
            {
                case UpgradeType.UpgradeOfSharpOS:
                        return BuildSharpOSInstructions(contextState);
                case UpgradeType.UpgradeOfUpdaterService:
                    return BuildUpdaterServiceInstructions();
                case UpgradeType.UpgradeOfSharpFirmware:
                    return BuildSharpFirmwareInstructions(contextState);
                case UpgradeType.UpgradeSuccessfulTest:
                    return BuildSuccessfulTestInstructions(contextState, true);
                case UpgradeType.UpgradeFailureTest:
                    return BuildFailureTestInstructions(contextState, true);
                case UpgradeType.UpgradeSuccessfulTestWithoutInterruption:
                    return BuildSuccessfulTestInstructions(contextState, false);
                case UpgradeType.UpgradeFailureTestWithoutInterruption:
                    return BuildFailureTestInstructions(contextState, false);
                case UpgradeType.UpgradeBusyTest:
                    return BuildBusyTestInstructions(contextState);
                default:
                    throw new NotImplementedException(string.Format("No upgrade for {0}.", upgradeType));
            }
        }

        private static InstructionSet BuildBusyTestInstructions(ContextState contextState)
        {
            InstructionSet instructions = new InstructionSet();

            // Get original process information before stop.
            int processId = (int) contextState[KnownState.ProcessIdToKill];
            string processIdText = processId.ToString(CultureInfo.InvariantCulture);
            string startArguments = GetStartArguments(processId);

            // Create the nested Upgrade mock files.
            instructions.Add(new StopApplicationInstruction(processId, processIdText));
            instructions.Add(new StartApplicationInstruction(processIdText, true, startArguments));

            return instructions;
        }

        private static InstructionSet BuildFailureTestInstructions(ContextState contextState, bool stopUpdaterService)
        {
            InstructionSet instructions = new InstructionSet();
            string processIdText = string.Empty;
            string arguments = string.Empty;

            if (contextState.HasState(KnownState.ProcessIdToKill))
            {
                // Get original process information before stop.
                int processId = (int)contextState[KnownState.ProcessIdToKill];
                processIdText = processId.ToString(CultureInfo.InvariantCulture);
                arguments = GetStartArguments(processId);

                // Create the nested Upgrade mock files.
                if (stopUpdaterService)
                {
                    instructions.Add(new StopApplicationInstruction(processId, processIdText));
                }
            }

            if (contextState.HasState(KnownState.ProcessIdToKill))
            {
                if (stopUpdaterService)
                {
                    instructions.Add(new StartApplicationInstruction(processIdText, true, arguments));
                }
            }

            instructions.Add(new MarkUpgradeFailedInstruction());
            return instructions;
        }

        private static InstructionSet BuildSharpFirmwareInstructions(ContextState contextState)
        {
            InstructionSet instructions = new InstructionSet();
            string destinationFolder = (string) contextState[KnownState.WorkingDirectory];

            const string fwStatusFileName = "FwUpdate.status";
            string updateArgs = string.Format("/M /S:\"{0}\"", fwStatusFileName);

            instructions.Add(new StartApplicationInstruction(Path.Combine(destinationFolder, "FWUPDATE.EXE"), true, updateArgs));

            return instructions;
        }

        private static InstructionSet BuildSharpOSInstructions(ContextState contextState)
        {
            // WARNING!
            // This builder depends heavily on the ordering of instructions
            // and the dependencies that Sharp 8.1 has toward each services.
            // Do not change the order without testing the installation process on a lab SharpOS server.
            InstructionSet instructions = new InstructionSet();

            // Before execution of other instructions, enable the remote assitance access for next 30 days *only* if in production.
            // This will try to reset the firewall rules too.
            instructions.Add(new EnableRemoteAssistanceInstruction(TimeSpan.FromDays(30)));

            // Stop of the SharpPortal is important to leave the time to drain the network queue to SharpHal.
            instructions.Add(new StopServiceInstruction(SharpHalServiceName, true));
            instructions.Add(new StartServiceInstruction(SharpHalServiceName,
                new RecoveryInstructions(RecoveryInstructions.Action.Restart, 30000,
                                            RecoveryInstructions.Action.Restart, 30000,
                                            RecoveryInstructions.Action.RunBatchFile, 300000))
                { ExecuteIfError = false });

            instructions.Add(new StopServiceInstruction(PortalServiceName, true));
            instructions.Add(new InstallSharpPortalInstruction());
            instructions.Add(new StartServiceInstruction(PortalServiceName,
                new RecoveryInstructions(RecoveryInstructions.Action.Restart, 10000,
                                         RecoveryInstructions.Action.Restart, 10000,
                                         RecoveryInstructions.Action.Restart, 10000))
                { ExecuteIfError = false });

            // Logger need a new invocation to reconnect the network for potential FOC
            instructions.Add(new StopServiceInstruction(LoggerServiceName, true));
            instructions.Add(new InstallLoggerInstruction());
            instructions.Add(new StartServiceInstruction(LoggerServiceName,
                new RecoveryInstructions(RecoveryInstructions.Action.Restart, 1000,
                                         RecoveryInstructions.Action.Restart, 1000,
                                         RecoveryInstructions.Action.Restart, 1000))
                { ExecuteIfError = false });
            // Same for the Plate Reader.

            instructions.Add(new StopServiceInstruction(PlateReaderServiceName, true));
            instructions.Add(new InstallPlateReaderInstruction());
            instructions.Add(new StartServiceInstruction(PlateReaderServiceName,
                new RecoveryInstructions(RecoveryInstructions.Action.Restart, 120000,   // Restart process after 2 minutes.
                                         RecoveryInstructions.Action.Restart, 120000,
                                         RecoveryInstructions.Action.RunBatchFile, 600000))   // Stop the service and run a batch file.
                { ExecuteIfError = false });

            // Update the firewall rules
            instructions.Add(new UpdateFirewallRulesInstruction());

            instructions.Add(new StopServiceInstruction(CuistotServiceName, true));
            instructions.Add(new InstallCuistotInstruction());
            instructions.Add(new StartServiceInstruction(CuistotServiceName,
                new RecoveryInstructions(RecoveryInstructions.Action.Restart, 10000,
                                         RecoveryInstructions.Action.Restart, 10000,
                                         RecoveryInstructions.Action.Restart, 10000))
                { ExecuteIfError = false });

            instructions.Add(new StopServiceInstruction(UpdaterServiceName, true));
            instructions.Add(new InstallUpdaterServiceInstruction());

            // Start the service if not in WEB update mode
            if (string.IsNullOrEmpty((string)contextState[KnownState.WebUpdateUrl]))
            {
                instructions.Add(new StartServiceInstruction(UpdaterServiceName, new RecoveryInstructions(RecoveryInstructions.Action.None, 0,
                                                                                                        RecoveryInstructions.Action.None, 0,
                                                                                                        RecoveryInstructions.Action.None, 0))
                { ExecuteIfError = true});
            }

            // None of the python upgrade should be after this line.
            instructions.Add(new RollbackInstruction() { IsRecovery = true });
            instructions.Add(new CleanupInstruction());

            // Note: The firmware upgrade uses the updater outside of sharp. We need to properly clean-up before this upgrade.
            instructions.Add(new UpdateFirmwareInstruction());
            instructions.Add(new MarkUpgradeCompletedInstruction());
            instructions.Add(new ConditionalRebootInstruction());

            return instructions;
        }

        private static InstructionSet BuildSuccessfulTestInstructions(ContextState contextState, bool stopUpdaterService)
        {
            InstructionSet instructions = new InstructionSet();
            string[] files = new[] { "Updater Service.version", "Sharp Firmware.version" };
            string processIdText = string.Empty;
            string arguments = string.Empty;

            if (contextState.HasState(KnownState.ProcessIdToKill))
            {
                // Get original process information before stop.
                int processId = (int) contextState[KnownState.ProcessIdToKill];
                processIdText = processId.ToString(CultureInfo.InvariantCulture);
                arguments = GetStartArguments(processId);

                // Create the nested Upgrade mock files.
                if (stopUpdaterService)
                {
                    instructions.Add(new StopApplicationInstruction(processId, processIdText));
                }
            }

            string appBaseDirectory = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            foreach (string file in files)
            {
                string sourceFilePath = Path.Combine(appBaseDirectory, file);
                if (File.Exists(sourceFilePath))
                {
                    instructions.Add(new ReplaceFileInstruction(file));
                }
            }

            if (contextState.HasState(KnownState.ProcessIdToKill))
            {
                if (stopUpdaterService)
                {
                    instructions.Add(new StartApplicationInstruction(processIdText, true, arguments));
                }
            }

            instructions.Add(new MarkUpgradeCompletedInstruction());

            return instructions;
        }

        private static InstructionSet BuildUpdaterServiceInstructions()
        {
            InstructionSet instructions = new InstructionSet();

            /* The service stop does not ignore errors. This make the playback unsuccessful if we are unable to copy upgrade of the files.
             * Note: The download failed to copy the files because Updater was not closed entirely. */
            string[] files = new[] { "Lantedor.Updater.Handlers.dll", "Lantedor.Updater.Shared.dll", "Lantedor.UpdaterService.exe", "Updater Service.version", "Lantedor.UpdaterService.exe.config" };

            instructions.Add(new StopServiceInstruction(UpdaterServiceName, false));

            instructions.Add(new UpgradeAppSettingsConfigurationFile("Lantedor.UpdaterService.exe.config"));

            foreach (string file in files)
            {
                instructions.Add(new ReplaceFileInstruction(file));
            }

            // Restart updater that because we already stopped it before. Plus this way we can display a error message if the upgrade failed because of the updater.
            instructions.Add(new StartServiceInstruction(UpdaterServiceName, null) { ExecuteIfError = true });

            instructions.Add(new MarkUpgradeCompletedInstruction());

            return instructions;
        }

        private static string GetStartArguments(int processId)
        {
            using (Process process = Process.GetProcessById(processId))
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(string.Format(CultureInfo.InvariantCulture, "SELECT CommandLine FROM Win32_Process WHERE ProcessId = {0}", process.Id)))
            {
                // StartInfo holds no arguments for a process that this one did not start: they are
                // taken from its command line, which begins with the executable (quoted when it holds a space).
                foreach (ManagementObject found in searcher.Get())
                {
                    string commandLine = ((string)found["CommandLine"] ?? string.Empty).Trim();
                    int end = commandLine.StartsWith("\"") ? commandLine.IndexOf('"', 1) + 1 : commandLine.IndexOfAny(new[] { ' ', '\t' });
                    return end > 0 ? commandLine.Substring(end).TrimStart() : string.Empty;
                }

                return string.Empty;
            }
        }
        #endregion Public Static Methods
    }
}
