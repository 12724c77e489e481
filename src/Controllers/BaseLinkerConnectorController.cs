/*
 * Serves one HTTP endpoint for BaseLinker connector calls. It reads form and query values into a
 * ConnectorRequest, rejects a missing password or a blocked IP, and resolves the password to a
 * store and its settings. It then checks that the plugin is enabled and the license is valid
 * before running the action through the connector service. Per-IP failure tracking is updated on
 * each authentication attempt, every authenticated call is logged with its elapsed time, and every
 * outcome is returned as JSON.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BaseLinker.Api;
using MelveVo.Plugin.Misc.BaseLinker.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Helpers;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.BaseLinker.Controllers
{
    /// <summary>
    /// The size limits apply when the form is read; a body over them makes ReadFormAsync throw, and
    /// Index turns that into an error response.
    /// </summary>
    [IgnoreAntiforgeryToken]
    [RequestSizeLimit(BaseLinkerDefaults.MaxRequestBodyLength)]
    [RequestFormLimits(ValueLengthLimit = BaseLinkerDefaults.MaxRequestBodyLength, ValueCountLimit = BaseLinkerDefaults.MaxFormValueCount)]
    public class BaseLinkerConnectorController : Controller
    {
        private readonly IBaseLinkerConnectorService _connectorService;
        private readonly ILogger _logger;
        private readonly IWebHelper _webHelper;

        public BaseLinkerConnectorController(IBaseLinkerConnectorService connectorService, ILogger logger, IWebHelper webHelper)
        {
            _connectorService = connectorService;
            _logger = logger;
            _webHelper = webHelper;
        }

        /// <summary>
        /// Every response, errors included, is sent with status 200, so callers must read the JSON
        /// body to tell success from failure.
        /// </summary>
        private static ContentResult CreateJsonResult(object payload)
        {
            return new ContentResult
            {
                Content = ConnectorJson.Serialize(payload),
                ContentType = BaseLinkerSettings.JsonContentType,
                StatusCode = StatusCodes.Status200OK
            };
        }

        private static ContentResult CreateError(string errorCode, string errorText)
        {
            return CreateJsonResult(new ConnectorErrorResponse { ErrorCode = errorCode, ErrorText = errorText });
        }

        [AcceptVerbs("GET", "POST")]
        public async Task<IActionResult> Index()
        {
            var stopwatch = Stopwatch.StartNew();
            // A null IP becomes an empty string, so the blocking and failure-tracking calls always
            // receive a string.
            var ipAddress = _webHelper.GetCurrentIpAddress() ?? string.Empty;
            IFormCollection form = null;
            if (Request.HasFormContentType)
            {
                try
                {
                    form = await Request.ReadFormAsync();
                }
                catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is BadHttpRequestException)
                {
                    return CreateError(BaseLinkerDefaults.ErrorIncorrectPassword, BaseLinkerSettings.InvalidPasswordErrorText);
                }
            }

            var request = ConnectorRequest.FromHttp(form, Request.Query, ipAddress);
            // The password check runs before the IP block check, so a blocked IP that sends no
            // password gets the no-password error.
            if (string.IsNullOrWhiteSpace(request.Password))
            {
                return CreateError(BaseLinkerDefaults.ErrorNoPassword, BaseLinkerSettings.MissingPasswordErrorText);
            }

            if (_connectorService.IsBlocked(ipAddress))
            {
                return CreateError(BaseLinkerDefaults.ErrorTooManyAttempts, BaseLinkerSettings.IpBlockedErrorText);
            }

            // A null store means the password matched no store, and only this case increments the
            // IP's failure count.
            var (store, settings) = await _connectorService.AuthenticateAsync(request.Password);
            if (store == null)
            {
                await _connectorService.RegisterFailureAsync(ipAddress);
                return CreateError(BaseLinkerDefaults.ErrorIncorrectPassword, BaseLinkerSettings.InvalidPasswordErrorText);
            }

            // Failures are reset before the enabled and license checks, so a correct password
            // clears the counter even when the call is then refused.
            _connectorService.ResetFailures(ipAddress);
            _connectorService.RememberCall(store.Id, request.Action);
            ConnectorResult result = null;
            string errorCode = null;
            string errorText = null;
            if (!settings.Enabled)
            {
                errorCode = BaseLinkerDefaults.ErrorPluginDisabled;
                errorText = BaseLinkerSettings.PluginDisabledErrorText;
            }
            else
            {
                var licenseError = await _connectorService.CheckLicenseAsync();
                if (licenseError != null)
                {
                    await _logger.WarningAsync(PluginLog.SystemName + BaseLinkerSettings.LicenseBlockedLogPrefix + licenseError);
                    errorCode = BaseLinkerDefaults.ErrorLicenseExpired;
                    errorText = BaseLinkerDefaults.LicenseExpiredText;
                }
            }

            if (errorCode == null)
            {
                // Write actions get a flag in HttpContext.Items before execution; the flag lives
                // only for this request.
                if (_connectorService.IsWriteAction(request.Action))
                {
                    HttpContext.Items[BaseLinkerDefaults.InboundContextKey] = true;
                }

                try
                {
                    result = await _connectorService.ExecuteAsync(store, settings, request);
                }
                catch (ConnectorException ex)
                {
                    errorCode = ex.ErrorCode;
                    errorText = ex.ErrorText;
                }
                catch (Exception ex)
                {
                    await _logger.ErrorAsync(PluginLog.SystemName + BaseLinkerSettings.UnhandledErrorConnectorPrefix + request.Action
                        + BaseLinkerSettings.UnhandledErrorStorePrefix + store.Name + BaseLinkerSettings.UnhandledErrorMessagePrefix + ex.Message, ex);
                    errorCode = BaseLinkerDefaults.ErrorInternal;
                    errorText = BaseLinkerSettings.UnknownErrorErrorText;
                }
            }

            // Runs for disabled, license-blocked, failed and successful calls alike; result stays
            // null whenever execution was skipped or threw.
            await _connectorService.LogCallAsync(store, settings, request, result, errorCode, errorText, stopwatch.ElapsedMilliseconds);
            if (errorCode != null)
            {
                return CreateError(errorCode, errorText);
            }

            // If the result or its Response is null, an empty JSON array is returned.
            return CreateJsonResult(result?.Response ?? new object[0]);
        }
    }
}
