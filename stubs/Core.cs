// stand-in for the host platform: Kingdee.BOS.Core
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Kingdee.BOS.Core
{
    /// <summary>The host's configuration switches.</summary>
    public class KDConfiguration
    {
        public static KDConfiguration Current { get; set; } = new KDConfiguration();

        /// <summary>The setting (an environment variable) that offers the data upgrade entry when "1" or "true".</summary>
        public const string BFDataUpgradeSetting = "BF_ENABLE_DATA_UPGRADE";

        /// <summary>Whether the business-flow data upgrade entry is offered: off unless the setting is on.</summary>
        public bool IsEnabelBFDataUpgrade
        {
            get
            {
                string value = System.Environment.GetEnvironmentVariable(BFDataUpgradeSetting);
                return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>Resolves types by their assembly-qualified name and keeps them.</summary>
    public static class TypesContainer
    {
        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();

        /// <summary>The type of that name ("Namespace.Type,Assembly"), or null when no loaded assembly has it.</summary>
        public static Type GetOrRegister(string typeName)
        {
            lock (Types)
            {
                Type type;
                if (Types.TryGetValue(typeName, out type)) return type;
                type = Type.GetType(typeName, false);
                if (type == null)
                {
                    string fullName = typeName.Split(',')[0].Trim();
                    foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        type = assembly.GetType(fullName, false);
                        if (type != null) break;
                    }
                }
                if (type != null) Types[typeName] = type;
                return type;
            }
        }
    }

    /// <summary>A set of services a form is opened with.</summary>
    public interface IResourceServiceProvider { }
}
