namespace Lantedor.Updater.Shared.Enumerations
{
    /// <summary>
    /// List all the types of failures.
    /// </summary>
    public enum Failure
    {
        /// <summary>
        /// No failure.
        /// </summary>
        None,

        /// <summary>
        /// Failed due to an abortion.
        /// </summary>
        Aborted,

        /// <summary>
        /// The update is not supported. The updater generally does not perform this check. Other types of failure might occur to indicate the
        /// same kind of operation. For instance, the updater does not support to rollback a firmware. Therefore, it might be possible that we
        /// will never generated that failure. We can easily imagine that this type of operation is supported in the future though.
        /// </summary>
        UnsupportedUpdate,

        /// <summary>
        /// There is no sharp available for a patroller (mobile patroller).
        /// </summary>
        NoSharpAvailable,

        /// <summary>
        /// No manifest is available. This generally happens when the updater can not retrieve the manifest, following the subscription to 
        /// an online service.
        /// </summary>
        ManifestUnavailable,

        /// <summary>
        /// The provider disconnected from the updater for an unknown reason. The provider can generally send a disconnect message if explicitly close its channel
        /// with the updater; in all other cases the updater will notice the disconnection.
        /// </summary>
        Disconnected,

        /// <summary>
        /// The provider sent a message to the updater but did not get an answer until it timed out.
        /// </summary>
        Timeout,

        /// <summary>
        /// When we process a message that forces a host to restart, update or rollback. The first thing that happens is a clean shutdown of the provider
        /// running on the host. This generally can not fail. However, we do not exclude that it would be a problem if the network fails while we are shuting down a host.
        /// In particular, this problem can occur when we want to restart or rollback a mobile sharp. 
        /// </summary>
        UnableToShutdownProcess,
        
/// <summary>
        /// When the processing forces the whole application to restart (this applicable only to the patroller application as we restart it as a process), we want
        /// the restarted version to automatically revert to its former authenticated version. To do so, we write the current authenticated username/password in a configuration file
        /// that we read upon the fist startup of the application after an application restart. After reading the credentials, we delete the file so that it never starts again
        /// (in case where we would want to start a plain patroller).
        /// </summary>
        FailedToRetrieveUserToken,

        /// <summary>
        /// Indicates that the transcript we need does not exist.
        /// </summary>
        TranscriptMissing,

        /// <summary>
        /// Indicates that the transcript we need exists but is not what we expect to be.
        /// </summary>
        TranscriptIncorrect,

        /// <summary>
        /// A backup file that we expect to exists no longer is there. That's perhaps because we failed to backup it before replacing it (generating a UnableToUpdateFile) error or
        /// because the user cleaned up that particular file.
        /// </summary>
        BackupFileMissing,

        /// <summary>
        /// We failed to read the file before backup it. 
        /// </summary>
        FailedToReadFile,

        /// <summary>
        /// When the update demand an update with file we do not have, we create the (parent) directory in which is supposed to end
        /// up the file. If we fail in doing so, we generate this error.
        /// </summary>
        FailedToCreateFolderForNewFile,

        /// <summary>
        /// Failed to create the folder that holds backups. When we do automatic backup, we backup previous version of the file we are about to update.
        /// However, if we can not create that extra node that holds the backed up file, we generate this error.
        /// </summary>
        FailedToCreateBackupFolder,

        /// <summary>
        /// Failed to do automatic backup. We first cleanup the backups to make place for a brand new backup but we might have failed to cleanup that folder anyway.
        /// </summary>
        FailedToBackupFile,

        /// <summary>
        /// Failed to update an existing file. When updating a file, this file might be busy and therefore can not be overwritten. This will raise this error.
        /// </summary>
        UnableToUpdateFile,

        /// <summary>
        /// Failed to restart an application. Quiet atypical but this can happen.
        /// </summary>
        FailedToRestartApplication,

        /// <summary>
        /// This error is specific to the Patroller. In effect, we don't want to restart the patroller when our binaries are updated. Instead, we prefer to reload the application domain with the new 
        /// updated binaries. This error occurs when the new application domain does not start properly.
        /// </summary>
        FailedToReloadAppDomain,

        /// <summary>
        /// The application did not reconnect our toward Update service. There are different reasons why this can happen. First, perhaps the main program failed to start (bad binaries, started in
        /// firmware update only). Second, even if the application does start, our service might be unavailable or disable. Or, our service might not be able to reconnect 
        /// if its log in is bad.
        /// </summary>
        ApplicationDidNotReconnect,

        /// <summary>
        /// When we send an update for a product we also send process to look for, if we restart it. Frequently, we do not find it (but it does not stop us). Once restarted though, we
        /// check if the application exited with an exit code that indicates an error. When this happens we generate this error.
        /// </summary>
        ApplicationExitedAbnormally,

        /// <summary>
        /// For a patroller, we do not want to restart the patroller (when our binaries are updated) but only to reload the application domain with the new updated binaries.
        /// If we don't identify the user before doing so, we generate this error.
        /// </summary>
        UserNotIdentified,

        /// <summary>
        /// If we are about to overwrite a file but are unable to access it, we generate this error.
        /// </summary>
        UnableToAccessFile,

        /// <summary>
        /// When the update service detects that a role we are about to contact is disconnected we raise this error.
        /// </summary>
        DisconnectionFromRole,

        /// <summary>
        /// If we need to stop a service and fail we generate this error.
        /// </summary>
        UnableToStopService,

        /// <summary>
        /// If we need to start a service and fail we generate this error.
        /// </summary>
        UnableToStartService,

        /// <summary>
        /// If we have not enough disk place available to download an update we generate this error.
        /// </summary>
        NotEnoughSpaceOnDisk,

        /// <summary>
        /// If during the upgrade process we failed to got the signature of a deployer executable then this error is raised.
        /// </summary>
        IncorrectDeployerSignature,

        /// <summary>
        /// If we find our deployer executable to update a product this error occurs. Executables are not supposed to upgrade themselves.
        /// </summary>
        MissingDeployerFile,

        /// <summary>
        /// An error that is generated to indicate that a deployer is missing
        /// </summary>
        MissingDeployerFromManifest,

        /// <summary>
        /// Failed to upgrade the service since either we were downgrading or upgrading to the same version
        /// </summary>
        UpgradeNotSupported,

        /// <summary>
        /// Failed to rollback the upgrade since the upgrade was never performed
        /// </summary>
        RollbackNotPossible,

        /// <summary>
        /// Failed to upgrade the service as we have known upgrade ongoing at the moment.
        /// </summary>
        UpgradeAlreadyOngoing,
        /// <summary>
        /// Received file during an upgrade is corrupted
        /// </summary>
        FileReceivedIsCorrupted,
        /// <summary>
        /// Received file is empty
        /// </summary>
        FileReceivedIsEmpty,

        /// <summary>
        /// Upgrade failed
        /// </summary>
        UpgradeFailed,

        /// <summary>
        /// Unknown error.
        /// </summary>
        Unknown = 99,

        /// <summary>
        /// Indicates that an update is outdated.
        /// </summary>
        UpdateIsOutdated = 36,

        // Failures reported by the handlers (numbered from 37 on, below Unknown = 99).
        ApplicationAlreadyRunning,
        ApplicationCouldNotBeRestarted,
        ApplicationCrashed,
        ApplicationDisconnected,
        CannotCreateAssemblyFile,
        CannotCreateAssemblyFolder,
        CannotCreateBackupFolder,
        ChannelFaulted,
        ConnectionFail,
        CorruptedTranscript,
        CouldNotShutdownApplication,
        ErrorWhileServiceStopping,
        ErrorWhileStarting,
        ExceptionRaised,
        FileTransferFailure,
        GUP9_DownCouldNotSaveFile,
        GUPW_DownFileReceivedIsEmpty,
        GUPX_DownFileReceivedCorrupted,
        GeneralFailure,
        GreetingsNotReceived,
        HostAuthenticationProblem,
        IOError,
        InvalidManifest,
        NotEnoughSpace,
        PackageIntegrityCheckFailed,
        ProxyNotPaired,
        TimeoutWaitingForApplicationToReconnect,
        UnableToDeletePreviousBackupFile,
        UnableToGetUserToken,
        UnableToMoveSourceFile,
        UnableToMoveSourceFileAgain,
        UnableToRestoreBackup,
        Undefined,
        UnknownRollbackFailure,
        UnsupportedOperation,
        VersionMismatch
    }
}
