// stand-in for the host platform: Kingdee.BOS.Scripting
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Kingdee.BOS.Scripting
{
	/// <summary>Reads a variable's value for an expression.</summary>
	public delegate bool GetFieldHandler(string key, out object value);

	/// <summary>Writes a variable's value for an expression.</summary>
	public delegate bool SetFieldHandler(string key, object newValue);

	/// <summary>
	/// Binding of the variable readers and writers an <see cref="ExpressionContext"/> answers with.
	/// A context with nothing bound answers through its own <c>TryGetValue</c> / <c>TrySetValue</c>.
	/// </summary>
	public static class ExpressionContextBinding
	{
		private class Handlers
		{
			public GetFieldHandler Get;
			public SetFieldHandler Set;
		}

		private static readonly ConditionalWeakTable<ExpressionContext, Handlers> _bound = new ConditionalWeakTable<ExpressionContext, Handlers>();

		public static void BindGetField(this ExpressionContext context, GetFieldHandler handler)
		{
			_bound.GetOrCreateValue(context).Get = handler;
		}

		public static void BindSetField(this ExpressionContext context, SetFieldHandler handler)
		{
			_bound.GetOrCreateValue(context).Set = handler;
		}

		/// <summary>The value of a variable, through the bound reader or the context itself.</summary>
		public static bool GetField(this ExpressionContext context, string key, out object value)
		{
			Handlers handlers;
			if (_bound.TryGetValue(context, out handlers) && handlers.Get != null) return handlers.Get(key, out value);
			return context.TryGetValue(key, out value);
		}

		/// <summary>Sets a variable, through the bound writer or the context itself.</summary>
		public static bool SetField(this ExpressionContext context, string key, object newValue)
		{
			Handlers handlers;
			if (_bound.TryGetValue(context, out handlers) && handlers.Set != null) return handlers.Set(key, newValue);
			return context.TrySetValue(key, newValue);
		}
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
