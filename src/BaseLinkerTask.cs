/*
 * Scheduled task that, once the plugin is confirmed installed, runs three maintenance steps in
 * order: processing the outbound API queue, deleting old log rows and deleting old queue items.
 * Each step has its own try/catch, so a failure is written to the nopCommerce logger and the later
 * steps still run; only a failed or negative plugin check ends the run early.
 */
using System;
using System.Threading.Tasks;
using Nop.Services.ScheduleTasks;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Core;
using MelveVo.Plugin.Misc.BaseLinker.Services;

namespace MelveVo.Plugin.Misc.BaseLinker
{
    /// <summary>
    /// Cron task: delivers queued outbound API requests and prunes old activity-log rows.
    /// </summary>
    public class BaseLinkerTask : IScheduleTask
    {
        private readonly IBaseLinkerApiService _apiService;
        private readonly IBaseLinkerLogService _logService;
        private readonly IBaseLinkerRecordService _recordService;
        private readonly ILogger _logger;
        private readonly IPluginService _pluginService;

        public BaseLinkerTask(
            IBaseLinkerApiService apiService,
            IBaseLinkerLogService logService,
            IBaseLinkerRecordService recordService,
            ILogger logger,
            IPluginService pluginService)
        {
            _apiService = apiService;
            _logService = logService;
            _recordService = recordService;
            _logger = logger;
            _pluginService = pluginService;
        }

        public async Task ExecuteAsync()
        {
            try
            {
                // The descriptor is looked up by PluginLog.SystemName among installed plugins
                // only; a null result or a descriptor not marked installed makes the task return
                // before any queue or log work.
                var plugin = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(
                    PluginLog.SystemName, LoadPluginsMode.InstalledOnly);
                if (plugin is null || !plugin.Installed)
                    return;
            }
            catch (Exception ex)
            {
                // If the lookup itself throws, the whole run is skipped, since the plugin's state
                // is unknown.
                await _logger.ErrorAsync(PluginLog.SystemName + " task plugin check failed", ex);
                return;
            }

            try
            {
                await _apiService.ProcessQueueAsync(null, false);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync(PluginLog.SystemName + " task queue failed", ex);
            }

            try
            {
                await _logService.DeleteOldRecordsAsync();
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync(PluginLog.SystemName + " task log cleanup failed", ex);
            }

            try
            {
                // The queue retention comes from the constant
                // BaseLinkerDefaults.QueueRetentionDays rather than from a plugin setting.
                await _recordService.DeleteOldQueueItemsAsync(BaseLinkerDefaults.QueueRetentionDays);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync(PluginLog.SystemName + " task queue cleanup failed", ex);
            }
        }
    }
}
