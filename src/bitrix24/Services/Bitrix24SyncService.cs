/*
 * Holds the shared state and constants of a hosted background service: a service provider, logger,
 * current run pause, busy flag, and limits for heartbeat failures, lock retries, skipped-entity
 * logging and transient SQL retries.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using PriteNix.Services;
using PriteNix.Models;
using System;
using System.Security.Cryptography;

namespace PriteNix.bitrix24.Services
{
    public partial class Bitrix24SyncService : BackgroundService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly Logger _logger;
        private SyncRunPause? _currentRunPause;
        private bool _isSyncBusy; // идёт полный прогон синхронизации
        private const int DefaultHeartbeatMaxFailures = 5;
        private const int DefaultHeartbeatRetryDelaySec = 20;
        private const int DefaultLockAcquireRetries = 5;

        // Reason codes for skipped entities
        private const string SkipStageNotMapped = "skipped_stage";
        private const string SkipNoContact = "skipped_no_contact";
        /// <summary>
        /// Unlike the other two skip codes, this one has no skipped_ prefix, so matching on that
        /// prefix will miss it.
        /// </summary>
        private const string SkipLeadDisabled = "lead_disabled";

        // Max skipped entities to include in log
        private const int MaxSkippedInLog = 10;

        // Transient SQL retry settings
        private const int TransientMaxRetries = 3;
    }
}
