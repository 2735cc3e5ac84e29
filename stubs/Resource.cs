// stand-in for the host platform: Kingdee.BOS.Resource

namespace Kingdee.BOS.Resource
{
    /// <summary>The subsystem a resource text belongs to.</summary>
    public enum SubSystemType
    {
        BOS,
        BASE,
        FORM,
        WF,
        NCP
    }

    /// <summary>Resource texts. The stand-in has one language: a text is returned as written.</summary>
    public static class ResManager
    {
        public static string LoadKDString(string text, string id)
        {
            return text;
        }

        /// <summary>Returns <paramref name="text"/>, formatted with <paramref name="args"/> when any are given.</summary>
        public static string LoadKDString(string text, string id, SubSystemType subSystem, params object[] args)
        {
            if (text == null || args == null || args.Length == 0) return text;
            return string.Format(text, args);
        }
    }
}
