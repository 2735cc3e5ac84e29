/*
 * Shared string constants for a designer form: its form id, toolbar button keys, the enable-status
 * field name, its three status codes ("0", "1", "2") and two fixed 32-character identifiers that
 * are matched exactly as written.
 */
namespace Kingdee.BOS.Business.BusinessFlowPlugIn
{
    public static class Const_DesignCenter
    {
        public const string FORM_ID = "BOS_BFDesigner";

        public const string BTN_CREATE = "tbcreate";

        public const string BTN_PUBLISH = "tbpublish";

        public const string BTN_PUBLISHCOVER = "tbpublishcover";

        public const string BTN_EDIT_INFO = "tbeditinfo";

        public const string BTN_EDIT_PROCESS = "tbeditprocess";

        public const string F_ENABLE_STATUS = "FEnableStatus";

        /// <summary>
        /// Status codes are strings, not integers, so any comparison must use these exact text
        /// values.
        /// </summary>
        public const string ENABLE_STATUS_ENABLED = "0";

        public const string ENABLE_STATUS_DISABLED = "1";

        public const string ENABLE_STATUS_DRAFT = "2";

        public const string DESIGNCENTER_RIGHT_PUBLIST = "b6b7e58530d24f60b556a9e1366f2584";

        public const string DESIGNCENTER_RIGHT_EDITINFO = "428637a681aa4b52abbc753a6126f834";
    }
}
