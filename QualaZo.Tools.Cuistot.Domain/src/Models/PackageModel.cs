/*
 * Describes one package in a cookbook: its name, identifier, source location and version, its
 * transfer and execution attempts, its status and a failure reason.
 */
using System;
using System.Collections.Generic;

using QualaZo.Tools.Cuistot.Domain.Enumerations;
using QualaZo.Tools.Cuistot.Domain.Extensions;

namespace QualaZo.Tools.Cuistot.Domain.Models
{
    public class PackageModel
    {
        #region Properties

        public string Name { get; set; }

        public Guid PackageId { get; set; }

        public string SourceUri { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// Neither list is created here, so both stay null until they are assigned.
        /// </summary>
        public List<PackageExecutionModel> PackageExecutions { get; set; }

        public List<PackageTransferModel> PackageTransfers { get; set; }

        public PackageStatus Status { get; set; }
        public string FailureReason { get; set; }

        #endregion Properties
    }
}
