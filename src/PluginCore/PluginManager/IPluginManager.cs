using System;
using System.Collections.Generic;

namespace MellaTor.PluginCore.PluginManager
{
    /// <summary>
    /// Where plug-ins are looked for.
    /// </summary>
    public enum PluginLocationType
    {
        FileSystem,
        Web
    }

    /// <summary>
    /// Finds the plug-ins and starts them.
    /// </summary>
    public interface IPluginManager
    {
        IEnumerable<IPluginInitializationResult> InitializeAvailablePlugins();

        IEnumerable<IPluginInitializationResult> InitializeAvailablePlugins(PluginLocationType pluginLocationType);
    }

    /// <summary>
    /// A plug-in: a public type with a parameterless constructor, started once through Initialize.
    /// </summary>
    public interface IPlugin
    {
        IPluginInitializationResult Initialize();
    }

    /// <summary>
    /// How starting one plug-in, or loading its assembly, went: Exception is null on success.
    /// </summary>
    public interface IPluginInitializationResult
    {
        Exception Exception { get; set; }
    }

    public class PluginInitializationResult : IPluginInitializationResult
    {
        public Exception Exception { get; set; }
    }

    public class PluginInitializationException : ApplicationException
    {
        public PluginInitializationException(string message, Exception innerException) : base(message, innerException) { }
    }
}
