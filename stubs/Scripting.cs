// stand-in for the host platform: Kingdee.BOS.Scripting
using System.Text.RegularExpressions;

namespace Kingdee.BOS.Scripting
{
    /// <summary>Reads a variable's value for an expression.</summary>
    public delegate bool GetFieldHandler(string key, out object value);

    /// <summary>Writes a variable's value for an expression.</summary>
    public delegate bool SetFieldHandler(string key, object newValue);

    /// <summary>
    /// The variables a formula is evaluated against: through the bound reader, or, with nothing
    /// bound, through the context's own <c>TryGetValue</c>.
    /// </summary>
    public class ExpressionContext
    {
        private GetFieldHandler _get;

        public void BindGetField(GetFieldHandler handler)
        {
            _get = handler;
        }

        /// <summary>No expression the stand-in evaluates writes a variable, so the writer is not kept.</summary>
        public void BindSetField(SetFieldHandler handler)
        {
        }

        public bool GetField(string key, out object value)
        {
            if (_get != null) return _get(key, out value);
            return TryGetValue(key, out value);
        }

        public virtual bool TryGetValue(string key, out object value) { value = null; return false; }
        public virtual bool TrySetValue(string key, object newValue) { return false; }
    }

    /// <summary>A text with variables written as {key}; parsing puts each variable's value in its place.</summary>
    public class DynamicText
    {
        private static readonly Regex Variable = new Regex(@"\{([^{}]+)\}");

        public DynamicText(string text)
        {
            Text = text ?? string.Empty;
        }

        public string Text { get; private set; }

        /// <summary>
        /// The text with each {key} replaced by the value the context gives for key. A variable the
        /// context does not know stays as written.
        /// </summary>
        public string Parse(ExpressionContext context)
        {
            if (context == null) return Text;
            return Variable.Replace(Text, match =>
            {
                object value;
                if (!context.GetField(match.Groups[1].Value, out value)) return match.Value;
                return value == null ? string.Empty : value.ToString();
            });
        }
    }
}
