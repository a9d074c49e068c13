// Stand-in for the SimHub host's plugin assemblies (SimHub.Plugins, GameReaderCommon): only the
// members that ValreNia's plugin uses. The host program itself is not rebuilt here.
using System;
using System.Collections.Generic;

namespace SimHub.Plugins
{
    /// <summary>Holds the host's property values by name; the host side sets them.</summary>
    public class PluginManager
    {
        private readonly Dictionary<string, object> propiedades = new Dictionary<string, object>();

        public void SetPropertyValue(string name, object value) { propiedades[name] = value; }

        public object GetPropertyValue(string name)
        {
            object value;
            return propiedades.TryGetValue(name, out value) ? value : null;
        }
    }

    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }
        void Init(PluginManager pluginManager);
        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameReaderCommon.GameData data);
    }

    public interface IWPFSettingsV2
    {
        string LeftMenuTitle { get; }
        System.Windows.Media.ImageSource PictureIcon { get; }
        System.Windows.Controls.Control GetWPFSettingsControl(PluginManager pluginManager);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginDescriptionAttribute : Attribute { public PluginDescriptionAttribute(string text) { } }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAuthorAttribute : Attribute { public PluginAuthorAttribute(string text) { } }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginNameAttribute : Attribute { public PluginNameAttribute(string text) { } }
}

namespace GameReaderCommon
{
    public class GameData
    {
        public bool GameRunning { get; set; }
    }
}

// WPF does not load under Mono: the two UI types that IWPFSettingsV2 names, as empty classes.
namespace System.Windows.Controls { public class Control { } }
namespace System.Windows.Media { public class ImageSource { } }
