// stand-in for the host platform: the session context and the host's basic value types
using System;
using System.Collections.Generic;
using System.Globalization;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;

namespace Kingdee.BOS
{
    /// <summary>The session a form runs in: user, language, client and database.</summary>
    public class Context
    {
        public long UserId { get; set; } = 100001;
        public string UserName { get; set; }
        public string UserToken { get; set; } = Guid.NewGuid().ToString("N");
        public CultureInfo UserLocale { get; set; } = new CultureInfo(2052);
        public ClientType ClientType { get; set; } = ClientType.HTML;
        public DatabaseType DatabaseType { get; set; } = DatabaseType.MsSqlServer;
        public string ServerUrl { get; set; }
        public bool StandardEdition { get; set; }

        public bool IsStandardEdition()
        {
            return StandardEdition;
        }
    }

    /// <summary>Multi-language text: one text per language id.</summary>
    public class LocaleValue : Dictionary<int, string>
    {
        public const int DefaultLCID = 2052;

        public LocaleValue()
        {
        }

        public LocaleValue(string value) : this(value, DefaultLCID)
        {
        }

        public LocaleValue(string value, int lcid)
        {
            this[lcid] = value;
        }

        public new string this[int lcid]
        {
            get
            {
                string value;
                if (TryGetValue(lcid, out value)) return value;
                if (TryGetValue(DefaultLCID, out value)) return value;
                foreach (string any in Values) return any;
                return null;
            }
            set { base[lcid] = value; }
        }

        /// <summary>Appends the other text after this one, language by language.</summary>
        public void Merger(LocaleValue other, string separator, bool ignoreEmpty = false)
        {
            if (other == null) return;
            foreach (KeyValuePair<int, string> item in other)
            {
                string mine;
                if (!TryGetValue(item.Key, out mine) || string.IsNullOrEmpty(mine))
                {
                    base[item.Key] = item.Value;
                }
                else if (!(ignoreEmpty && string.IsNullOrEmpty(item.Value)))
                {
                    base[item.Key] = mine + separator + item.Value;
                }
            }
        }

        public override string ToString()
        {
            return this[DefaultLCID] ?? string.Empty;
        }

        public static implicit operator string(LocaleValue value)
        {
            return value == null ? null : value.ToString();
        }
    }

    /// <summary>A named SQL parameter.</summary>
    public class SqlParam
    {
        public SqlParam(string name, KDDbType dbType, object value)
        {
            Name = name;
            DbType = dbType;
            Value = value;
        }

        public string Name { get; set; }
        public KDDbType DbType { get; set; }
        public object Value { get; set; }
    }

    /// <summary>An independent software vendor: the owner of a package.</summary>
    public class ISV
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string DevCode { get; set; }
    }

    /// <summary>A validation failure: a title and the message shown for it.</summary>
    public class KDExceptionValidate : KDException
    {
        public KDExceptionValidate(string code, string title, string message) : base(code, message)
        {
            Title = title;
        }

        public string Title { get; set; }
    }

    public class KDException : Exception
    {
        public KDException(string code, string message) : base(message)
        {
            Code = code;
        }

        public KDException(string message) : base(message)
        {
        }

        public string Code { get; set; }
    }
}
