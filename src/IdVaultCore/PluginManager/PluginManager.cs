/*
 * Finds plugin assemblies in the folder of the executing assembly, checks and loads them, creates
 * every exported IPlugin type and gathers the outcome of each step as a list of
 * IPluginInitializationResult. Per-file, per-assembly and per-type failures become result entries
 * carrying a PluginInitializationException, so one bad plugin does not stop the rest. Only a
 * failure outside those handlers, such as not being able to list the plugin folder, aborts the
 * file-system load. Load failures come before the results of plugins that initialised. The web
 * location yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;
using MellaTor.IdVaultCore.Properties;
using MellaTor.PluginCore.PluginManager;
using MellaTor.IdVaultCore.TokenModel;

namespace MellaTor.IdVaultCore.PluginManager
{
    public class PluginManager : IPluginManager
    {
        /// <summary>
        /// Always null here, so plugins are searched for directly in the executing assembly's
        /// folder; a non-empty value would append one subfolder to that path.
        /// </summary>
        private readonly string _pluginSubdirectory;
        /// <summary>
        /// Passed unchanged to Directory.GetFiles; a null value makes that call throw
        /// ArgumentNullException, which the ArgumentException handler below turns into a
        /// PluginInitializationException.
        /// </summary>
        private readonly string _pluginFileSearchPattern;

        public PluginManager()
        {
            _pluginSubdirectory = null;
            _pluginFileSearchPattern = Settings.Default.PluginFileSystemSearchPattern;
        }

        public IEnumerable<IPluginInitializationResult> InitializeAvailablePlugins()
        {
            List<IPluginInitializationResult> pluginInitializationResults = new List<IPluginInitializationResult>();
            // Walks every PluginLocationType value in the order Enum.GetValues returns and
            // concatenates their results; an exception from one location stops the loop and
            // discards the results gathered so far.
            foreach (PluginLocationType pluginLocationType in Enum.GetValues(typeof(PluginLocationType)))
            {
                pluginInitializationResults.AddRange(InitializeAvailablePlugins(pluginLocationType));
            }
            return pluginInitializationResults;
        }

        public IEnumerable<IPluginInitializationResult> InitializeAvailablePlugins(PluginLocationType pluginLocationType)
        {
            List<IPluginInitializationResult> pluginInitializationResults = new List<IPluginInitializationResult>();
            switch (pluginLocationType)
            {
                case PluginLocationType.FileSystem:
                    pluginInitializationResults.AddRange(LoadFileSystemPlugins());
                    break;
                case PluginLocationType.Web:
                    pluginInitializationResults.AddRange(LoadWebPlugins());
                    break;
                // A location type with no loader gets an empty list rather than an error.
                default:
                    pluginInitializationResults = new List<IPluginInitializationResult>();
                    break;
            }
            return pluginInitializationResults;
        }

        private IEnumerable<IPluginInitializationResult> LoadFileSystemPlugins()
        {
            string pluginLoadFailedMessage = Resources.PluginFileSystemLoadFailedMessage;

            List<IPluginInitializationResult> pluginInitializationResults = new List<IPluginInitializationResult>();
            List<Assembly> pluginAssemblies = new List<Assembly>();
            try
            {
                string assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // GetFiles searches only the top level of the folder, not its subfolders.
                foreach (string pluginPath in Directory.GetFiles(assemblyPath + (!string.IsNullOrEmpty(_pluginSubdirectory) ? Path.DirectorySeparatorChar + _pluginSubdirectory : string.Empty), _pluginFileSearchPattern))
                {
                    //Verify that the plugin is a valid lanroTro assembly
                    if (!Crypt32.IsAValidLanroTroAssembly(pluginPath))
                    {
                        // A file that fails the check is reported with no inner exception and is
                        // never loaded.
                        AddFailedPluginInitializationResult(pluginInitializationResults, null, Resources.PluginLoadAssemblyValidationFailedMessage + pluginPath);
                        continue;
                    }

                    // Only reference the plugin if we successfully load the assembly
                    try
                    {
                        // Only assemblies that load reach FindAndInitializePlugins; each failure
                        // caught below is recorded and the loop moves on to the next file.
                        pluginAssemblies.Add(Assembly.LoadFrom(pluginPath));
                    }
                    catch (IOException ex)
                    {
                        AddFailedPluginInitializationResult(pluginInitializationResults, ex, Resources.PluginLoadAssemblyFailedMessage + pluginPath);
                    }
                    catch (BadImageFormatException ex)
                    {
                        AddFailedPluginInitializationResult(pluginInitializationResults, ex, Resources.PluginLoadAssemblyFailedMessage + pluginPath);
                    }
                    catch (ArgumentException ex)
                    {
                        AddFailedPluginInitializationResult(pluginInitializationResults, ex, Resources.PluginLoadAssemblyFailedMessage + pluginPath);
                    }
                    catch (SecurityException ex)
                    {
                        AddFailedPluginInitializationResult(pluginInitializationResults, ex, Resources.PluginLoadAssemblyFailedMessage + pluginPath);
                    }
                }
            }
            catch (IOException ex)
            {
                // Errors outside the per-file handlers, such as a missing plugin folder
                // (DirectoryNotFoundException is an IOException), end the whole load, and no
                // partial results are returned.
                throw new PluginInitializationException(pluginLoadFailedMessage, ex);
            }
            catch (ArgumentException ex)
            {
                throw new PluginInitializationException(pluginLoadFailedMessage, ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new PluginInitializationException(pluginLoadFailedMessage, ex);
            }

            // Failure entries already in the list stay ahead of the per-plugin results.
            pluginInitializationResults.AddRange(FindAndInitializePlugins(pluginAssemblies));

            return pluginInitializationResults;

        }

        private IEnumerable<IPluginInitializationResult> LoadWebPlugins()
        {
            // The web location adds nothing to the combined results.
            return new List<IPluginInitializationResult>();
        }

        /// <summary>
        /// Works in two passes: first it gathers every exported type assignable to IPlugin across
        /// all assemblies, then it instantiates each type through its parameterless constructor and
        /// adds the result of its Initialize call.
        /// </summary>
        private IEnumerable<IPluginInitializationResult> FindAndInitializePlugins(IEnumerable<Assembly> assemblies)
        {
            List<IPluginInitializationResult> pluginInitializationResults = new List<IPluginInitializationResult>();
            List<Type> pluginTypes = new List<Type>();
            foreach (Assembly assembly in assemblies)
            {
                bool assemblyImplementsAnyPlugins = false;
                string unableToGetAssemblyExportedTypesMessage = Resources.PluginUnableToGetExportedTypesMessage + assembly.FullName;

                try
                {
                    Type[] types = assembly.GetExportedTypes();
                    foreach (Type type in types)
                    {
                        // IsAssignableFrom is also true for abstract classes and interfaces
                        // deriving from IPlugin; Activator.CreateInstance rejects those with a
                        // MemberAccessException or its subclass MissingMethodException, which the
                        // second pass records.
                        if (typeof(IPlugin).IsAssignableFrom(type))
                        {
                            assemblyImplementsAnyPlugins = true;
                            pluginTypes.Add(type);
                        }
                    }
                }
                catch (NotSupportedException ex)
                {
                    AddFailedPluginInitializationResult(pluginInitializationResults, ex, unableToGetAssemblyExportedTypesMessage);
                }
                catch (TypeLoadException ex)
                {
                    AddFailedPluginInitializationResult(pluginInitializationResults, ex, unableToGetAssemblyExportedTypesMessage);
                }
                catch (FileNotFoundException ex)
                {
                    AddFailedPluginInitializationResult(pluginInitializationResults, ex, unableToGetAssemblyExportedTypesMessage);
                }
                catch (FileLoadException ex)
                {
                    AddFailedPluginInitializationResult(pluginInitializationResults, ex, unableToGetAssemblyExportedTypesMessage);
                }

                // An assembly whose type listing failed also lands here, so it yields two failure
                // entries: the listing error and this one.
                if (!assemblyImplementsAnyPlugins)
                {
                    AddFailedPluginInitializationResult(pluginInitializationResults, null, Resources.PluginNoImplementationFoundMessage + assembly.FullName);
                }
            }

            foreach (Type type in pluginTypes)
            {
                string failedToInstantiatePluginMessage = Resources.PluginFailedToInstantiateMessage;

                try
                {
                    // Needs a public parameterless constructor; an exception thrown inside the
                    // constructor arrives as TargetInvocationException.
                    IPlugin plugin = (IPlugin)Activator.CreateInstance(type);
                    // Initialize is called directly, so an exception it throws is recorded only if
                    // it is one of the types caught below; any other propagates out of
                    // InitializeAvailablePlugins.
                    pluginInitializationResults.Add(plugin.Initialize());
                }
                catch (ArgumentException ex)
                {
                    AddFailedPluginInitializationResult(pluginInitializationResults, ex, failedToInstantiatePluginMessage);
                }
                catch (NotSupportedException ex)
                {
                    AddFailedPluginInitializationResult(pluginInitializationResults, ex, failedToInstantiatePluginMessage);
                }
                catch (TargetInvocationException ex)
                {
                    AddFailedPluginInitializationResult(pluginInitializationResults, ex, failedToInstantiatePluginMessage);
                }
                catch (MemberAccessException ex)
                {
                    AddFailedPluginInitializationResult(pluginInitializationResults, ex, failedToInstantiatePluginMessage);
                }
                catch (System.Runtime.InteropServices.InvalidComObjectException ex)
                {
                    AddFailedPluginInitializationResult(pluginInitializationResults, ex, failedToInstantiatePluginMessage);
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    AddFailedPluginInitializationResult(pluginInitializationResults, ex, failedToInstantiatePluginMessage);
                }
                catch (TypeLoadException ex)
                {
                    AddFailedPluginInitializationResult(pluginInitializationResults, ex, failedToInstantiatePluginMessage);
                }
            }

            return pluginInitializationResults;
        }

        /// <summary>
        /// Wraps the cause, which may be null, in a PluginInitializationException on a fresh
        /// result, so failures travel in the same list as successful initialisations.
        /// </summary>
        private static void AddFailedPluginInitializationResult(List<IPluginInitializationResult> pluginInitializationResults, Exception exception, string failureMessage)
        {
            IPluginInitializationResult result = new PluginInitializationResult();
            result.Exception = new PluginInitializationException(failureMessage, exception);
            pluginInitializationResults.Add(result);
        }
    }
}
