/*
 * Fixes the strings placed in IpcRequest.Action and the pipe name shared by IpcClient and
 * IpcServer.
 */
namespace IxveLor.Core.Ipc
{
    /// <summary>
    /// Each value is compared as an exact string against the "action" JSON field, so changing one
    /// breaks any peer still sending the old text.
    /// </summary>
    public static class IpcActions
    {
        public const string GetStatus = "get_status";
        public const string Activate = "activate";
        public const string ScanQuick = "scan_quick";
        public const string ScanFull = "scan_full";
        public const string ScanPath = "scan_path";
        public const string StopScan = "stop_scan";
        public const string ToggleRtp = "toggle_rtp";
        public const string UpdateSigs = "update_signatures";
        public const string QuarantineList = "quarantine_list";
        public const string QuarantineRestore = "quarantine_restore";
        public const string QuarantineDelete = "quarantine_delete";
        public const string WhitelistList = "whitelist_list";
        public const string WhitelistAdd = "whitelist_add";
        public const string WhitelistRemove = "whitelist_remove";
        public const string EventsList = "events_list";
        public const string UpdateSettings = "update_settings";
        public const string DetectionsList = "detections_list";
        public const string DetectionQuarantine = "detection_quarantine";
        public const string DetectionIgnore = "detection_ignore";
    }

    public static class IpcConstants
    {
        /// <summary>
        /// The client connects and the server creates its pipe under this one name, so the two
        /// sides meet only while it matches.
        /// </summary>
        public const string PipeName = "IxveLor.Ipc";
    }
}
