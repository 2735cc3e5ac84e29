// stand-in for the host platform: Kingdee.BOS.Core.Permission

namespace Kingdee.BOS.Core.Permission
{
    /// <summary>The business object (form) a permission is checked on.</summary>
    public class BusinessObject
    {
        /// <summary>The form id.</summary>
        public string Id { get; set; }

        /// <summary>The form's permission-control setting; 0 when the form is not under permission control.</summary>
        public int PermissionControl { get; set; }

        public string SubSystemId { get; set; }
    }

    /// <summary>The answer of a permission check.</summary>
    public class PermissionAuthResult
    {
        /// <summary>The key (form id or data pk) the answer is for.</summary>
        public string Id { get; set; }

        public bool Passed { get; set; }

        /// <summary>Why the check failed; may hold a {0} for the operation name.</summary>
        public string Message { get; set; }
    }
}
