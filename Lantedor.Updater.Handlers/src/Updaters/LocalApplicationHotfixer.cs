/*
 * Runs a hotfix as one sequence: stop the main application through a command-and-control object,
 * move each manifest file from the application's cache into the installation folder, and then
 * restart the application. Before a file is replaced, the existing copy is moved to the backup
 * folder. Every replaced or added file is recorded in a transcript. The transcript is saved only
 * when the whole install succeeds, and the rollback path later reads it back to undo exactly those
 * changes. A failed file copy or a failed restart triggers an immediate rollback over the
 * transcript built so far. The command-and-control instance is shared state: each install or
 * rollback disposes the previous one and creates a new one before any shutdown or restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Lantedor.Updater.Handlers.Diagnostics;
using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Handlers.Services;
using Lantedor.Updater.Shared;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Entities;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Messaging;
using Lantedor.Updater.Shared.Services;

namespace Lantedor.Updater.Handlers.Updaters
{
  /// <summary>Updater used for local hotfix installation</summary>
  internal sealed class LocalApplicationHotfixer : IUpdater, IDisposable
  {
    #region Fields

    /// <summary>
    /// May be null when a constructor without it is used; it is only passed on to
    /// CommandAndControlBase.New.
    /// </summary>
    private readonly IApplicationService m_applicationService;
    private readonly ICacheLocator m_cacheLocator;

    /// <summary>
    /// May be null when a constructor without it is used; it is only handed to each ProgressReport.
    /// </summary>
    private readonly IProxy m_proxy;
    /// <summary>
    /// Null until the first install or rollback and recreated by each of them, which is why
    /// reconnection and Dispose check it before use.
    /// </summary>
    private CommandAndControlBase m_commandAndControl;

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets a value indicating whether this instance is disposed.
    /// </summary>
    public bool Disposed { get; private set; }

    /// <summary>
    /// Gets a value indicating whether local upgrade is ongoing.
    /// </summary>
    public bool IsLocalUpgradeOngoing
    {
      // Always false, whatever install is in progress.
      get { return false; }
    }

    #endregion

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="LocalApplicationHotfixer"/> class.
    /// </summary>
    public LocalApplicationHotfixer(ICacheLocator cacheLocator)
      : this(cacheLocator, null, null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="LocalApplicationHotfixer"/> class.
    /// </summary>
    public LocalApplicationHotfixer(ICacheLocator cacheLocator, IApplicationService applicationService)
      : this(cacheLocator, applicationService, null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="LocalApplicationHotfixer"/> class.
    /// </summary>
    public LocalApplicationHotfixer(ICacheLocator cacheLocator, IApplicationService applicationService, IProxy proxy)
    {
      m_cacheLocator = cacheLocator;
      m_applicationService = applicationService;
      m_proxy = proxy;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="LocalApplicationHotfixer"/> class.
    /// </summary>
    public LocalApplicationHotfixer(ICacheLocator cacheLocator, IProxy proxy)
      : this(cacheLocator, null, proxy)
    {
    }

    #endregion

    #region Implementation of IDisposable

    /// <summary>
    /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
    }

    #endregion

    #region Public methods

    ///<summary>
    /// Find upgrade that was being applied before we restarted
    ///</summary>
    public void FindExistingUpgrade()
    {
      // Nothing to do
    }

    /// <summary>
    /// Handles the application reconnection.
    /// </summary>
    public void HandleApplicationReconnection(Application application)
    {
      // Reconnection is forwarded only once an install or rollback has created the
      // command-and-control object; before that it is ignored.
      if (m_commandAndControl != null)
      {
        m_commandAndControl.HandleApplicationReconnection(application);
      }
    }

    #endregion

    #region IUpdater Members

    /// <summary>
    /// Only the first target of the list is rolled back; see UninstallHotfix.
    /// </summary>
    public UpdateResult Rollback(IList<TargetContext> targets)
    {
      return UninstallHotfix(targets);
    }

    public Result Rollback(TargetContext target)
    {
      // Wraps the single target in a list so the list-based rollback can store its result on the
      // target, then reads that result back.
      UpdateResult result = Rollback(new List<TargetContext> { target });

      return result.GetResult(target);
    }

    public Result Update(TargetContext target, object state = null)
    {
      // No Update object exists on this path, so null is passed and only the result stored on the
      // target matters.
      UpdateResult result = Update(null, new List<TargetContext> { target }, state);

      return result.GetResult(target);
    }

    public UpdateResult Update(Update update, IList<TargetContext> targets, object state = null)
    {
      // Only the first target is installed; any others are returned untouched, and First throws on
      // an empty list.
      TargetContext target = targets.First();
      target.Result = InstallHotfix(target);
      if (target.Manifest != null)
      {
        SendStatus(target, target.Result.Succeeded ? Status.Installed : Status.Error, target.Result.Failure);
      }
      return new UpdateResult { Targets = targets, Update = update };
    }

    #endregion

    #region Private methods

    private void Dispose(bool disposing)
    {
      // Disposed is set before anything is released, so a repeated call returns at once.
      if (Disposed)
        return;

      Disposed = true;

      if (disposing)
      {
        // Dispose managed resources
        if (m_commandAndControl != null)
          m_commandAndControl.Dispose();
      }
    }

    /// <summary>
    /// Deletes the folder that held currentFile, then each parent in turn, and stops at the first
    /// folder that still holds files or subfolders, or at the root. For example, once
    /// bin\plugins\a.dll is gone, bin\plugins is deleted if empty and then bin is checked the same
    /// way. Any exception ends the walk and is only written to the log buffer.
    /// </summary>
    private static void DeleteFolder(string currentFile, StringBuilder logs)
    {
      if (string.IsNullOrEmpty(currentFile))
        return;

      DirectoryInfo directoryInfo = new DirectoryInfo(Path.GetDirectoryName(currentFile));

      if (!directoryInfo.Exists)
        return;

      try
      {
        while (true)
        {
          if (directoryInfo.GetFiles().Length != 0)
            return;
          if (directoryInfo.GetDirectories().Length != 0)
            return;

          directoryInfo.Delete(true);
          directoryInfo = directoryInfo.Parent;

          if (ReferenceEquals(directoryInfo, null))
            return;
        }
      }
      catch (Exception e)
      {
        logs.AppendLine(string.Format(" Unable to delete empty folder '{0}': {1}", directoryInfo.Name, e.Message));
      }
    }

    /// <summary>
    /// A service needs no token, so IntPtr.Zero is returned with success. Otherwise the primary
    /// token of the running process is taken by its process id. A zero token fails only when the
    /// application enforces the check, and the token is later handed to the restart.
    /// </summary>
    private static Result GetUserToken(Application application, out IntPtr userToken)
    {
      if (application.RunAsService)
      {
        userToken = IntPtr.Zero;
        return Result.BuildSuccess();
      }

      userToken = ProcessAsUser.GetPrimaryToken(application.ProcessId);
      if (userToken == IntPtr.Zero && application.EnforceUserTokenCheck)
      {
        Logger.Instance.WriteError(TraceSourceType.Updater, "Unable to get user token of the Application. Update aborted.");
        return new Result
        {
          Failure = Failure.UnableToGetUserToken
        };
      }

      return Result.BuildSuccess();
    }

    /// <summary>
    /// Checks before anything is stopped that every updated file in the transcript still has its
    /// backup copy. Added files need none, because rolling them back only removes them. Every
    /// missing backup is logged instead of stopping at the first, and any single one makes the
    /// result false.
    /// </summary>
    private static bool PrepareRollback(Application application, Transcript transcript)
    {
      bool noError = true;
      foreach (TranscriptEntry entry in transcript.Entries)
      {
        //The file is in the backup folder
        string backupFile = Path.Combine(application.BackupFolder, entry.RelativeFilePath);
        switch (entry.Operation)
        {
          case TranscriptOperation.Updated:
            if (!File.Exists(backupFile))
            {
              Logger.Instance.WriteError(TraceSourceType.Updater, string.Format("File '{0}' is missing from backup folder.", entry.RelativeFilePath));
              noError = false;
            }
            break;
          case TranscriptOperation.Added:
            break;
        }
      }

      return noError;
    }

    /// <summary>
    /// Resolves both paths to absolute form, so segments such as .. are applied, then tests the
    /// prefix case-insensitively; a null or empty base means the current directory. A separator is
    /// appended to the base first so that base C:\App accepts C:\App\x.dll but not C:\AppOld\x.dll.
    /// </summary>
    private static bool IsInsideFolder(string baseFolder, string path)
    {
      string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
      if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
        fullBase += Path.DirectorySeparatorChar;
      string fullPath = Path.GetFullPath(path);
      return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only these two move failures earn the single retry in ApplyHotfix; every other failure ends
    /// the install at once.
    /// </summary>
    private static bool ShouldRetryReplaceOnlyOnce(Result result)
    {
      return
          result.Failure == Failure.UnableToMoveSourceFileAgain ||
          result.Failure == Failure.UnableToMoveSourceFile;
    }

    #region Apply hotfix

    /// <summary>
    /// Installs manifest files one by one and reports progress after each. It returns the result of
    /// the last file handled, so success means every file succeeded, and a failure carries that
    /// file's Failure code.
    /// </summary>
    private Result ApplyHotfix(ProgressReport progressReport, Application application, Manifest manifest)
    {
      Result result = new Result();
      // Starts with a newline so the logged transcript begins on its own line after the heading;
      // the trailing newline of the last entry is cut off when logged.
      StringBuilder logs = new StringBuilder(Environment.NewLine);
      bool wasRetriedOnce = false;
      bool hasError = false;
      string updateName = string.Format("{0} {1}", manifest.Metadata.UpdateType, manifest.Metadata.PackageName);
      try
      {
        uint fileToCopyCount = (uint)manifest.Files.Count();
        uint fileCopiedCount = 0;
        progressReport.ReportFileCopy(string.Empty, fileToCopyCount, fileCopiedCount);

        foreach (UpdateFile updateFile in manifest.Files)
        {
          //Update need to be retried only if an error due to the previous version of the app still being locked occurs
          result = BackupAndReplaceFile(application, updateFile, progressReport.Transcript, logs);
          if (ShouldRetryReplaceOnlyOnce(result))
          {
            // Once any file needed a retry, the final log is written as a warning instead of info,
            // even if every file then succeeds.
            wasRetriedOnce = true;
            logs.AppendLine(string.Format(" File '{0}' could not be updated. Retrying in 5 secs.", updateFile.RelativeFilePath));
            // A fixed 5 second wait and one retry per file; a second failure is final.
            Thread.Sleep(5000);
            result = BackupAndReplaceFile(application, updateFile, progressReport.Transcript, logs);
          }

          if (result.Succeeded)
          {
            progressReport.ReportFileCopy(updateFile.Name, fileToCopyCount, ++fileCopiedCount);
          }
          else
          {
            hasError = true;
            // Taking Length minus NewLine.Length drops the trailing newline left by the last
            // AppendLine.
            string transcript = string.Format("Transcript of {0} installation:{1}", updateName, logs.ToString(0, logs.Length - Environment.NewLine.Length));
            Logger.Instance.WriteError(TraceSourceType.Updater, transcript);
            progressReport.ReportFileCopy(string.Empty, fileToCopyCount, fileCopiedCount, false);

            //An error occur
            Result rollbackResult = Result.BuildUnknownFailure();
            // Undoes every file already recorded in the transcript by this install. The result
            // starts as an unknown failure, so the final progress report of the rollback is sent
            // as unsuccessful.
            RollbackAllFiles(progressReport, application, rollbackResult);

            break;
          }
        }

        if (!hasError)
        {
          progressReport.ReportFileCopy(string.Empty, fileToCopyCount, fileCopiedCount, true);
        }
      }
      finally
      {
        // Failures were already logged inside the loop, so here only success is logged: as a
        // warning if a retry happened, otherwise as info.
        string transcript = string.Format("Transcript of {0} installation:{1}", updateName, logs.ToString(0, logs.Length - Environment.NewLine.Length));
        if (!hasError)
        {
          if (wasRetriedOnce)
          {
            Logger.Instance.WriteWarning(TraceSourceType.Updater, transcript);
          }
        }

        if (!hasError && !wasRetriedOnce)
        {
          Logger.Instance.WriteInfo(TraceSourceType.Updater, transcript);
        }
      }

      return result;
    }

    /// <summary>
    /// Installs one manifest file. Failure is set before each risky step, so when an exception
    /// reaches the catch, the returned code names the step that threw; a failing move from the
    /// cache, for example, leaves UnableToMoveSourceFile. The transcript entry is added only after
    /// the cache file has been moved into place.
    /// </summary>
    private Result BackupAndReplaceFile(Application application, UpdateFile updateFile, Transcript transcript, StringBuilder logs)
    {
      Result updateResult = new Result { ResultState = Result.State.Error };

      try
      {
        string fileName = Path.GetFileName(updateFile.RelativeFilePath);
        // A relative path ending in a separator has no file name and fails without any Failure
        // code set.
        if (string.IsNullOrEmpty(fileName))
          return updateResult;

        string relativeDirectoryPath = Path.GetDirectoryName(updateFile.RelativeFilePath);

        //Local file path (where the file is currently)
        string localDirectoryPath = string.IsNullOrEmpty(relativeDirectoryPath) ?
            application.InstallationPath :
            Path.Combine(application.InstallationPath, relativeDirectoryPath);
        string localFilePath = Path.Combine(localDirectoryPath, fileName);

        // The same relative path is joined below to the installation, backup and cache folders, so
        // all three are checked; a path such as ..\x that escapes any of them fails here.
        if (!IsInsideFolder(application.InstallationPath, localFilePath) ||
            !IsInsideFolder(application.BackupFolder, Path.Combine(application.BackupFolder ?? string.Empty, updateFile.RelativeFilePath)) ||
            !IsInsideFolder(m_cacheLocator.GetPath(application), Path.Combine(m_cacheLocator.GetPath(application) ?? string.Empty, updateFile.RelativeFilePath)))
        {
          logs.AppendLine(string.Format("Unable to update file '{0}': it is outside the application folders.", updateFile.RelativeFilePath));
          return updateResult;
        }

        updateResult.Failure = Failure.CannotCreateAssemblyFile;
        FileInfo localFileInfo = new FileInfo(localFilePath);
        // A local file that already passes IsFileValid counts as success without being touched or
        // recorded, so rollback leaves it in place.
        if (localFileInfo.Exists && updateFile.IsFileValid(localFileInfo))
        {
          logs.AppendLine(string.Format(" File '{0}' is up-to-date.", updateFile.RelativeFilePath));
          updateResult.ResultState = Result.State.Success;
          return updateResult;
        }

        updateResult.Failure = Failure.CannotCreateAssemblyFolder;
        if (!Directory.Exists(localDirectoryPath))
        {
          Directory.CreateDirectory(localDirectoryPath);
        }

        // An existing file makes this an Update that needs a backup; a missing one is an Add,
        // which rollback undoes by removing the file.
        bool updateOperation = localFileInfo.Exists;
        string backupFilePath = null;
        if (updateOperation)
        {
          //Create a backup
          string backupDirectoryPath = application.BackupFolder;
          string backupDestinationDirectoryPath = string.IsNullOrEmpty(relativeDirectoryPath) ? backupDirectoryPath : Path.Combine(backupDirectoryPath, relativeDirectoryPath);

          updateResult.Failure = Failure.CannotCreateBackupFolder;
          if (!Directory.Exists(backupDestinationDirectoryPath))
          {
            Directory.CreateDirectory(backupDestinationDirectoryPath);
          }

          backupFilePath = Path.Combine(backupDestinationDirectoryPath, fileName);

          updateResult.Failure = Failure.UnableToDeletePreviousBackupFile;
          if (File.Exists(backupFilePath))
          {
            // One backup per file is kept, so an older backup is replaced.
            File.Delete(backupFilePath);
          }

          // Moving the current file out frees its name for the cache copy and leaves it as the
          // backup that rollback restores.
          File.Move(localFilePath, backupFilePath);
        }

        string cacheDirectoryPath = m_cacheLocator.GetPath(application);

        string sourceDirectoryPath = string.IsNullOrEmpty(relativeDirectoryPath) ? cacheDirectoryPath : Path.Combine(cacheDirectoryPath, relativeDirectoryPath);

        string sourceFilePath = Path.Combine(sourceDirectoryPath, fileName);

        logs.AppendLine(string.Format(" {0} file '{1}'.", updateOperation ? "Updating" : "Adding", updateFile.RelativeFilePath));
        updateResult.Failure = Failure.UnableToMoveSourceFile;
        // The file is moved, not copied, so the cache no longer holds it; rollback moves the
        // installed copy back there.
        try
        {
          File.Move(sourceFilePath, localFilePath);
        }
        catch (Exception)
        {
          // No transcript entry records the backup yet, so the current file is put back: a retry
          // backs it up again, and a failure leaves it in place.
          if (updateOperation)
            File.Copy(backupFilePath, localFilePath, true);
          throw;
        }

        transcript.AddEntry(updateFile, updateOperation ? TranscriptOperation.Updated : TranscriptOperation.Added);

        updateResult.ResultState = Result.State.Success;
      }
      catch (Exception e)
      {
        logs.AppendLine(string.Format("Unable to update file '{0}':{1}{2}", updateFile.RelativeFilePath, Environment.NewLine, e.Message));
      }

      return updateResult;
    }

    ///<summary>
    /// Install the specified package
    ///</summary>
    private Result InstallHotfix(TargetContext target)
    {
      // Without a manifest the method returns before anything is stopped.
      if (target.Manifest == null)
      {
        return Result.BuildMissingManifestFailure();
      }
      Application application = target.Host.MainApplication;
      // The progress report sends this notification (Installing) again at each step.
      SendStatus(target, Status.Installing, Failure.None);
      // A fresh transcript is started for this install and travels inside the progress report to
      // ApplyHotfix and RollbackAllFiles.
      ProgressReport progressReport = new ProgressReport(target, m_proxy, TranscriptManager.CreateNew(application, target.Manifest.Metadata));

      // Dispose the former if needed.
      if (m_commandAndControl != null)
        m_commandAndControl.Dispose();

      // Recreated for each install so that shutdown and restart report through this install's
      // progress report.
      m_commandAndControl = CommandAndControlBase.New(application, m_applicationService, progressReport);

      IntPtr userToken;
      // Taken before the shutdown, while the process with that id is still running; a failure
      // returns before the application is stopped.
      Result result = GetUserToken(application, out userToken);
      if (!result.Succeeded)
      {
        return result;
      }

      // Shutdown the application
      Result shutdown = ShutdownApplication(application, target.Manifest);

      // When the shutdown failed, its code is returned and no files are touched.
      result.Failure = shutdown.Failure;

      // Apply the hotfix to the application
      if (shutdown.Succeeded)
      {
        Result hotfixApplied = ApplyHotfix(progressReport, application, target.Manifest);

        result.Failure = hotfixApplied.Failure;

        // Restart application
        Result restart = RestartApplication(application, target.Manifest, userToken);
        // The restart above runs even when applying failed, because ApplyHotfix has already rolled
        // the files back. Success is set only when both the apply and the restart succeeded.
        if (hotfixApplied.Succeeded)
        {
          if (restart.Succeeded)
          {
            result.ResultState = Result.State.Success;
          }
          else
          {
            result.Failure = restart.Failure;
            try
            {
              //The application to update is stopped, shut it down and rollback the update
              if (restart.Failure != Failure.ApplicationAlreadyRunning)
              {
                Logger.Instance.WriteInfo(TraceSourceType.Updater, "Stopping application since update failed.");
                Result shutdown2 = ShutdownApplication(application, target.Manifest);

                if (!shutdown2.Succeeded)
                {
                  Logger.Instance.WriteWarning(TraceSourceType.Updater, string.Format("Unable to stop application. Rollback may fail: ({0})", shutdown2.Failure));
                }
              }
            }
            catch (Exception e)
            {
              // A failure to stop only goes to the debug log, and the rollback is attempted
              // anyway.
              Logger.Instance.WriteDebug(e.Message);
            }
            // Rollback
            try
            {
              // Starts as success so RollbackAllFiles can overwrite it with a failure code; that
              // code is reflected only in the progress report and the log.
              Result rollbackResult = Result.BuildSuccess();
              RollbackAllFiles(progressReport, application, rollbackResult);

              // The restored files are started with the same user token as the failed restart.
              Result restartAfterRollback = RestartApplication(application, target.Manifest, userToken);

              if (!restartAfterRollback.Succeeded)
              {
                Logger.Instance.WriteError(TraceSourceType.Updater, string.Format("Unable to restart the application after performing Rollback: {0}", restartAfterRollback.Failure));
              }
            }
            catch (Exception e)
            {
              Logger.Instance.WriteError(TraceSourceType.Updater, e);
              Logger.Instance.WriteError(TraceSourceType.Updater, "Unable to perform Rollback.");
            }
          }
        }
      }

      //Update was successful, save the transcript
      if (result.ResultState == Result.State.Success)
      {
        // UninstallHotfix later reads this saved transcript with OpenExisting; after a failed
        // install none is saved, since its files were already rolled back.
        TranscriptManager.Save(progressReport.Transcript, application);
      }

      return result;
    }

    private void SendStatus(TargetContext target, Status status, Failure failure)
    {
      target.LastNotificationSent = new Lantedor.Updater.Shared.Messaging.Provider.ProviderStatusNotification { Host = target.Host, ManifestMetadata = target.Manifest.Metadata, Status = status, Failure = failure };
      m_proxy.Send(target.LastNotificationSent);
    }

    private Result RestartApplication(Application application, Manifest manifest, IntPtr userToken)
    {
      // Needs m_commandAndControl, which InstallHotfix and UninstallHotfix create before they call
      // this.
      return m_commandAndControl.Restart(application, manifest, userToken);
    }
    #endregion

    #region Rollback

    /// <summary>
    /// Undoes each transcript entry in order and writes failures into the caller's rollbackResult
    /// instead of returning a result. An added file is moved back into the cache and its emptied
    /// folders are pruned. For an updated file, the installed copy is moved back to the cache and
    /// the backup is moved into its place.
    /// </summary>
    private void RollbackAllFiles(IProgressReport progressReport, Application application, Result rollbackResult)
    {
      List<TranscriptEntry> filesDeleted = new List<TranscriptEntry>();
      StringBuilder logs = new StringBuilder();
      Transcript transcript = progressReport.Transcript;
      ManifestMetadata manifestMetadata = transcript.ManifestMetadata;
      string updateName = string.Format("{0} {1}", manifestMetadata.UpdateType, manifestMetadata.PackageName);

      uint fileToCopyCount = (uint)transcript.Entries.Count;
      uint fileCopiedCount = 0;
      try
      {
        progressReport.ReportFileCopy(string.Empty, fileToCopyCount, fileCopiedCount);

        foreach (TranscriptEntry entry in transcript.Entries)
        {
          //The file is in the install path
          string appFile = Path.Combine(application.InstallationPath, entry.RelativeFilePath);
          //The file is in the backup folder
          string backupFile = Path.Combine(application.BackupFolder, entry.RelativeFilePath);

          //The file is in the cache
          string fileName = Path.GetFileName(entry.RelativeFilePath);
          string relativeDirectoryPath = Path.GetDirectoryName(entry.RelativeFilePath);
          string cacheDirectoryPath = m_cacheLocator.GetPath(application);
          string sourceDirectoryPath = string.IsNullOrEmpty(relativeDirectoryPath) ? cacheDirectoryPath : Path.Combine(cacheDirectoryPath, relativeDirectoryPath);
          //The file will be taken from the cache
          string sourceFilePath = Path.Combine(sourceDirectoryPath, fileName);

          // An entry that escapes any of the three folders is skipped but still counted, so
          // progress still reaches the total.
          if (!IsInsideFolder(application.InstallationPath, appFile) ||
              !IsInsideFolder(application.BackupFolder, backupFile) ||
              !IsInsideFolder(cacheDirectoryPath, sourceFilePath))
          {
            rollbackResult.Failure = Failure.UnableToRestoreBackup;
            logs.AppendLine(string.Format("Unable to restore file {0}: it is outside the application folders.", entry.RelativeFilePath));
            progressReport.ReportFileCopy(Path.GetFileName(entry.RelativeFilePath), fileToCopyCount, ++fileCopiedCount);
            continue;
          }

          switch (entry.Operation)
          {
            case TranscriptOperation.Added:
              logs.AppendLine(string.Format(" Removing file '{0}'.", entry.RelativeFilePath));
              if (File.Exists(appFile))
              {
                filesDeleted.Add(entry);
                // Returning the file to the cache restores the cache copy that the install moved
                // out.
                File.Move(appFile, sourceFilePath);
                DeleteFolder(appFile, logs);
              }

              break;
            case TranscriptOperation.Updated:
              // A missing backup records a failure, but the loop continues with the remaining
              // entries.
              if (!File.Exists(backupFile))
              {
                rollbackResult.Failure = Failure.UnableToRestoreBackup;
                logs.AppendLine(string.Format("Unable to replace file {0}: it is missing from the backup folder.", entry.RelativeFilePath));
              }
              else
              {
                logs.AppendLine(string.Format(" Replacing file '{0}'.", entry.RelativeFilePath));
                filesDeleted.Add(entry);
                // The installed copy goes to the cache first, which frees its name for the backup.
                File.Move(appFile, sourceFilePath);
                File.Move(backupFile, appFile);
              }

              break;
          }
          progressReport.ReportFileCopy(Path.GetFileName(entry.RelativeFilePath), fileToCopyCount, ++fileCopiedCount);
        }

        Logger.Instance.WriteInfo(TraceSourceType.Updater, string.Format("Transcript of {0} uninstallation:{1}{2}", updateName, Environment.NewLine, logs.ToString(0, Math.Max(0, logs.Length - Environment.NewLine.Length))));
      }
      catch (Exception rollbackException)
      {
        // Any exception abandons the remaining entries and is reported with this code.
        rollbackResult.Failure = Failure.UnableToMoveSourceFileAgain;

        logs.AppendLine(string.Format("Unable to perform rollback. {0}", rollbackException.Message + Environment.NewLine + rollbackException.StackTrace));
        Logger.Instance.WriteError(TraceSourceType.Updater, string.Format("Transcript of {0} uninstallation:{1}{2}", updateName, Environment.NewLine, logs.ToString(0, logs.Length - Environment.NewLine.Length)));
      }
      finally
      {
        // This final progress report always runs and reflects any failure in rollbackResult,
        // including one the caller set before the call.
        progressReport.ReportFileCopy(string.Empty, fileToCopyCount, fileCopiedCount, rollbackResult.Succeeded);
      }
    }
    #endregion

    #region Stop the application

    private Result ShutdownApplication(Application application, Manifest manifest)
    {
      return m_commandAndControl.Shutdown(application, manifest);
    }

    #endregion

    #region Uninstall hotfix
    /// <summary>
    /// Rolls back a previously saved install. It checks CanRollback, opens the saved transcript,
    /// verifies the backups, takes the user token and stops the application. It then restores the
    /// files, discards the transcript on success and restarts the application. The outcome is
    /// stored on the first target.
    /// </summary>
    private UpdateResult UninstallHotfix(IList<TargetContext> targets)
    {
      TargetContext target = targets.First();
      Application application = target.Host.MainApplication;
      Result result = new Result();

      if (!application.CanRollback)
      {
        /* Can only rollback the main executable in all other case this must be handled by the appropriate updater */
        result.ResultState = Result.State.Error;
        result.Failure = Failure.UnsupportedOperation;
        target.Result = result;
        return new UpdateResult { Targets = targets };
      }

      result.ResultState = Result.State.Success;

      try
      {
        Transcript transcript = TranscriptManager.OpenExisting(application);
        ProgressReport progressReport = new ProgressReport(target, m_proxy, transcript);

        // Dispose the former if needed.
        if (m_commandAndControl != null)
          m_commandAndControl.Dispose();

        m_commandAndControl = CommandAndControlBase.New(application, m_applicationService, progressReport);

        bool preparationSucceeded = PrepareRollback(application, transcript);
        if (preparationSucceeded)
        {
          IntPtr userToken;
          result = GetUserToken(application, out userToken);
          if (result.Succeeded)
          {
            // A manifest rebuilt from the transcript, with the target's metadata and installation
            // path, is used for both shutdown and restart instead of the target's own manifest.
            Manifest _tempManifest = transcript.RebuildManifest(target.Manifest.Metadata, application.InstallationPath);
            Result shutdown = ShutdownApplication(application, _tempManifest);

            result.Failure = shutdown.Failure;
            if (shutdown.Succeeded)
            {
              // The result is passed in, so any restore failure lands directly on it.
              RollbackAllFiles(progressReport, application, result);

              //If no error, delete the transcript and the previous version
              if (result.Succeeded)
              {
                // After a failed restore the transcript is kept.
                TranscriptManager.Discard(transcript, application);
              }

              // The restart runs even when restoring failed.
              Result restart = RestartApplication(application, _tempManifest, userToken);

              if (result.Succeeded) //If we didn't set a value already
              {
                result.Failure = restart.Failure;
              }

            }
          }
        }
        else
        {
          // Missing backups end the rollback before the application is stopped.
          result.Failure = Failure.UnableToRestoreBackup;
        }
      }
      catch (FileNotFoundException ex)
      {
        // Any FileNotFoundException in the block maps to TranscriptMissing and any
        // SerializationException to CorruptedTranscript; every other exception becomes
        // UnknownRollbackFailure.
        result.Failure = Failure.TranscriptMissing;
        Logger.Instance.WriteError(TraceSourceType.Updater, string.Format("Unable to perform rollback. Transcript file is missing. {0}", ex.Message));
      }
      catch (SerializationException ex)
      {
        result.Failure = Failure.CorruptedTranscript;
        Logger.Instance.WriteError(TraceSourceType.Updater, string.Format("Unable to perform rollback. Transcript file is incorrect. {0}", ex.Message));
      }
      catch (Exception ex)
      {
        result.Failure = Failure.UnknownRollbackFailure;
        Logger.Instance.WriteError(TraceSourceType.Updater, string.Format("Unable to perform rollback. {0}", ex.Message));
      }

      target.Result = result;

      return new UpdateResult { Targets = targets };
    }
    #endregion

    #endregion
  }
}
