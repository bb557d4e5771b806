/*
 * Runs an InstructionSet in order against the shared ContextState. It pauses InstructionInterval
 * before each step and logs each action and its status on one line. When WebUpdateUrl is set, it
 * posts a start event and a result event per step to baseUrl/addevent under one event id. The
 * first failure switches the run into recovery mode: after that, ordinary instructions run only if
 * ExecuteIfError is set, instructions marked IsRecovery run, and the rest are marked skipped. Each
 * failure calls StatusManager.Instance.WriteError and logs the reason.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Instructions;

namespace Lantedor.Deployer.Runtime
{
    internal sealed class Executioner
    {
        private const string Failed = "[FAILED]";
        private const string Ok = "[OK]";
        private const string Skipped = "[SKIPPED]";

        /// <summary>
        /// The interval is static, so it is shared by every Executioner, and it defaults to one
        /// second.
        /// </summary>
        public static TimeSpan InstructionInterval { get; set; }

        static Executioner()
        {
            InstructionInterval = TimeSpan.FromSeconds(1);

            // This assignment sets the protocol for the whole process to TLS 1.2 only, which also
            // covers the WebClient posts below.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public void Execute(InstructionSet instructions, ContextState state)
        {
            // Once set, recover stays true for the rest of the run.
            var recover = false;
            Logger.WriteLine("Installation path is '" + (string)state[KnownState.InstallationPath] + "'");
            foreach (var instruction in instructions)
            {
                // knowns issues we have with the 'Stop service' instruction: if the service fails on the first
                // attemps, the service is very likely to stop at some point. This issue is very obvious
                // with the networkmanager service. We need to wait until the service stops before
                // anything else going wrong.
                Thread.Sleep(InstructionInterval);
                Logger.BeginWrite(string.Format("{0,-60}", instruction.ActionText));

                Guid refGuid = Guid.Empty;
                //Send to webserver
                if (!string.IsNullOrEmpty((string)state[KnownState.WebUpdateUrl]))
                {
                    // The start event is sent with Guid.Empty and no result, so it carries Result
                    // 0 and returns a new id; the result event reuses that id.
                    refGuid = PostMessage(refGuid, instruction.ActionText, null, (string)state[KnownState.WebUpdateUrl]);
                }

                // A null result marks a skipped step, and a skipped step never starts recovery
                // mode.
                bool? result = null;
                string statusText;
                Exception reason = null;
                try
                {
                    // The instruction could be executed in two cases:
                    // 1) An error has never occured and the execute file part is called
                    // 2) An error occured and the execute file part is enforced anyway.
                    var canExecute = !recover || instruction.ExecuteIfError;

                    // Not a recovery instruction ?
                    if (canExecute && !instruction.IsRecovery)
                    {
                        // Simply executes the instruction.
                        result = instruction.Execute(state);
                        // For example, before any failure every ordinary instruction runs. After a
                        // failure, an ordinary instruction with ExecuteIfError false goes to the
                        // final else and is skipped.
                        statusText = result.Value ? Ok : Failed;
                        // ExceptionThrown is read even on success, but it is logged only when the
                        // result is false.
                        reason = instruction.ExceptionThrown;
                    }
                    else if (instruction.IsRecovery)
                    {
                        // This is a recovery instruction !
                        // The recovery operation is executed only if we are in error.
                        // Other successfull executions are simply skipped.
                        if (recover)
                        {
                            result = instruction.Execute(state);
                            statusText = result.Value ? Ok : Failed;
                            reason = instruction.ExceptionThrown;
                        }
                        else
                        {
                            statusText = Skipped;
                        }
                    }
                    else
                    {
                        statusText = Skipped;
                    }
                }
                catch (Exception ex)
                {
                    // An exception escaping Execute counts as a failure, just like a false return.
                    result = false;
                    statusText = Failed;
                    reason = ex; 
                }

                // The status is right-aligned in 10 characters after the action text, which
                // BeginWrite padded to 60.
                Logger.EndWrite(string.Format("{0,10}", statusText));

                //Send result to webserver
                if (!string.IsNullOrEmpty((string)state[KnownState.WebUpdateUrl]))
                {
                    PostMessage(refGuid, instruction.ActionText, result, (string)state[KnownState.WebUpdateUrl]);
                }

                // Only an explicit false triggers the error handling; success and skip leave the
                // mode unchanged.
                if (result.HasValue && !result.Value)
                {
                    StatusManager.Instance.WriteError();
                    Logger.WriteException(reason);
                    recover = true;
                }
            }
        }

        /// <summary>
        /// Maps the outcome to the server's code: true gives 1, false gives 2, no result with no id
        /// yet gives 0, and no result with an existing id gives 3. For example, a skipped step's
        /// result event has an id and a null result, so it sends 3. The returned id is the one
        /// sent, and a new id is created when none was given.
        /// </summary>
        private Guid PostMessage(Guid refGuid, string message, bool? isSuccess, string baseUrl)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.Headers[HttpRequestHeader.Accept] = "application/json";

                //Convert the bool result to the WebServer's int value
                int result;
                if (isSuccess != null)
                    result = (bool)isSuccess ? 1 : 2;
                else
                    result = refGuid == System.Guid.Empty ? 0 : 3; // 0 = InProgress, 3 = NoChange

                //The first action needs to create our reference GUID
                if (refGuid == System.Guid.Empty)
                    refGuid = Guid.NewGuid();

                // Backslashes are escaped before quotes so that the backslashes added for quotes
                // are not doubled; for example, a"b becomes a\"b.
                var text = (message ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
                byte[] data = Encoding.UTF8.GetBytes("{\"Text\":\"" + text + "\", \"EventId\":\"" + refGuid + "\", \"Result\":\""+ result + "\"}");

                try
                {
                    // A failed upload is only logged, and the id is still returned so the result
                    // event uses the same id.
                    client.UploadData(new Uri(baseUrl + "/addevent"), @"POST", data);
                }
                catch (Exception ex)
                {
                    // The time-stamped empty entry closes the action line that BeginWrite left
                    // open, so the exception text starts on its own line.
                    Logger.WriteLine("");
                    Logger.WriteException(ex);
                }
                
                return refGuid;
            }
        }
    }
}
