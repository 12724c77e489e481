/*
 * Holds the plugin's fixed identifiers: a main system name, three related system names, the folder
 * name, the debug log file name, a release number and a fixed date.
 */
using System;

namespace MelveVo.Plugin.Misc.BaseLinker
{
    public static class PluginLog
    {
        public const int ReleaseVersion = 100;

        /// <summary>
        /// Each expression-bodied property returns the same literal on every access; BaseLinkerTask
        /// uses SystemName for its installed check and log messages.
        /// </summary>
        public static string SystemName => "MelveVo.Misc.BaseLinker";
        public static string SystemName2 => "MelveVo.Misc.BaseLinkerOrders";
        public static string SystemName2All => "MelveVo.Misc.BaseLinkerOrdersAll";
        public static string SystemName3 => "MelveVo.Misc.BaseLinkerProducts";
        public static string Folder => "MelveVo.Plugin.Misc.BaseLinker";
        public static string LogFileName => "BaseLinkerDebug.log";

        public static DateTime NopCommerceReleaseDate => new DateTime(2026, 10, 27);
    }
}
