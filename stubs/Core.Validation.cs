// stand-in for the host platform: Kingdee.BOS.Core.Validation

namespace Kingdee.BOS.Core.Validation
{
    public enum ErrorLevel
    {
        SysError
    }

    /// <summary>A validation error on one data object of an operation.</summary>
    public class ValidationErrorInfo
    {
        public ValidationErrorInfo(string displayKey, string pkValue, int dataEntityIndex, int rowIndex, string id, string message, string title, ErrorLevel level)
        {
            DisplayKey = displayKey;
            PkValue = pkValue;
            DataEntityIndex = dataEntityIndex;
            RowIndex = rowIndex;
            Id = id;
            Message = message;
            Title = title;
            Level = level;
        }

        /// <summary>What the error is shown against (for example the bill number).</summary>
        public string DisplayKey { get; set; }

        public string PkValue { get; set; }

        public int DataEntityIndex { get; set; }

        public int RowIndex { get; set; }

        public string Id { get; set; }

        public string Message { get; set; }

        public string Title { get; set; }

        public ErrorLevel Level { get; set; }
    }
}
