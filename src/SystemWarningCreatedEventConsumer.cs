/*
 * Adds a licence message to the admin system warnings when TestDataPlugin returns one. Otherwise
 * the warnings list is left unchanged.
 */
using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Misc.BaseLinker;

/// <summary>
/// System warning consumer
/// </summary>
public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    #region Fields

    private readonly TestDataPlugin _messageAboutLicensePlugin;

    #endregion

    #region Ctor

    public SystemWarningCreatedEventConsumer(TestDataPlugin messageAboutLicensePlugin)
    {
        _messageAboutLicensePlugin = messageAboutLicensePlugin;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Handle event
    /// </summary>
    /// <param name="eventMessage">Event message</param>
    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        // An empty or null message means there is nothing to report.
        var messageAboutLicence = await _messageAboutLicensePlugin.GetMessageAboutLicenceAsync();

        if (string.IsNullOrEmpty(messageAboutLicence))
            return;

        // DontEncode is true, so the text is shown without HTML encoding. It is prefixed with
        // PluginLog.SystemName.
        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = $"{PluginLog.SystemName}: {messageAboutLicence}",
            DontEncode = true
        });
    }

    #endregion
}
