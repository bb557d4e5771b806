/*
 * Finds the types in configured component files that implement a requested interface or derive
 * from a requested class. A call reads the XML file into a PluginConfiguration and merges in
 * assemblies added at runtime. It then loads each enabled file from the given folder, either
 * normally or for reflection only, drops the types a behavior says to ignore, and keeps the
 * matches. Results are cached per requested type in one dictionary shared by all overloads, under
 * a lock on the instance. The first successful enumeration for a type therefore fixes its result
 * for later calls, even when those calls name other files. A static default instance backs the
 * parameterless entry point, and settings are read afterwards from the last loaded configuration.
 */
using System.Diagnostics.CodeAnalysis;
using Lantedor.Diagnostics.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace Lantedor.Reflection
{
    /// <summary>
    /// Provider that can discover valid plugin types for specific types or interfaces in this assembly.
    /// The list of types are loaded from the parent assembly's xml plugin file.
    /// </summary>
    public class PluginsProvider
    {
        private readonly ILogger m_logger = GlobalLogManager.GetClassLogger(typeof(PluginsProvider));
        /// <summary>
        /// Replaced on each successful Load; GetAssemblies and GetAssemblySettings read whatever
        /// configuration was loaded last, and before any load they see an empty one.
        /// </summary>
        private PluginConfiguration m_pluginConfigs = new PluginConfiguration();
        /// <summary>
        /// Cache keyed by the requested type; entries are never removed, and callers always receive
        /// copies.
        /// </summary>
        private readonly Dictionary<Type, List<Type>> m_lstPlugins = new Dictionary<Type, List<Type>>();
        /// <summary>
        /// Lookups from AddAssembly, merged into every configuration loaded afterwards as the same
        /// objects, not copies.
        /// </summary>
        private readonly IList<AssemblyLookup> extraAssemblies = new List<AssemblyLookup>();
        /// <summary>
        /// File name used by the static EnumeratePlugins when there is no entry assembly; set by
        /// the static constructor.
        /// </summary>
        public static string DefaultPluginFile { get; set; }
        private static readonly PluginsProvider s_defaultProvider;

        /// <summary>
        /// Reads the configuration xml file
        /// </summary>
        /// <param name="sXmlFile">File containing the plugin configuration</param>
        /// <returns>False if the file could not be loaded</returns>
        private bool Load(String sXmlFile)
        {
            // LoadConfiguration returns null for a missing or unparsable file, and in that case
            // the previous configuration stays in place.
            var configuration = LoadConfiguration(sXmlFile);
            if (configuration != null)
            {
                m_pluginConfigs = configuration;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Find the path of the assemblery
        /// </summary>
        /// <param name="assembly"></param>
        private static void FindProperPath(AssemblyLookup assembly)
        {
            // Path.GetDirectoryName gives an empty string for a bare name such as Foo.dll, and
            // only then, when the domain has a private bin path, is that path prefixed: bin gives
            // bin\Foo.dll. Names that already carry a folder stay as they are, so a second pass
            // never prefixes twice.
            if ((Path.GetDirectoryName(assembly.AssemblyName) == String.Empty) && !String.IsNullOrEmpty(AppDomain.CurrentDomain.RelativeSearchPath))
            {
                assembly.AssemblyName = Path.Combine(AppDomain.CurrentDomain.RelativeSearchPath, assembly.AssemblyName);
            }
        }

        /// <summary>
        /// Static constructor
        /// </summary>
        static PluginsProvider()
        {
            // Builds the shared instance and sets the default file name once, before any static
            // member is used.
            s_defaultProvider = new PluginsProvider();
            DefaultPluginFile = "Default.Plugins.Xml";
        }

        /// <summary>
        /// Creates an instance of the specified type
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="type"></param>
        /// <returns></returns>
        public static T CreatePlugin<T>(Type type)
        {
            // Any failure, such as no public parameterless constructor, a throwing constructor or
            // a type not castable to T, returns default(T), which is null for reference types.
            try
            {
                return (T)Activator.CreateInstance(type);
            }
            catch
            {
                return default;
            }

        }

        /// <summary>
        /// Gets the default global plug-ins provider.
        /// </summary>
        public static PluginsProvider DefaultProvider
        {
            get { return s_defaultProvider; }
        }

        /// <summary>
        /// Adds an external assembly name to the config
        /// </summary>
        /// <param name="assembly"></param>
        public void AddAssembly(string assembly)
        {
            // Enabled is set so the lookup is scanned; it carries no behavior and no settings.
            var lookup = new AssemblyLookup()
            {
                AssemblyName = assembly,
                Enabled = true,
            };

            // Takes effect at the next configuration load only, so types already cached are not
            // rescanned.
            extraAssemblies.Add(lookup);
        }

        /// <summary>
        /// Function that find others plug-ins
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static List<Type> EnumeratePlugins<T>()
        {
            // True when an entry assembly exists; it selects which file name rule is used below.
            var returnExecutingAssembly = true;
            // GetEntryAssembly returns null when there is no managed entry assembly, and the
            // executing assembly is used instead.
            var entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly == null)
            {
                returnExecutingAssembly = false;
                entryAssembly = Assembly.GetExecutingAssembly();
            }

            // An empty code base or local path ends the call with null, not an empty list.
            var codeBase = entryAssembly.CodeBase;
            if (string.IsNullOrEmpty(codeBase))
            {
                return null;
            }

            var pat = new Uri(codeBase).LocalPath;
            if (string.IsNullOrEmpty(pat))
            {
                return null;
            }

            string sXmlFile;
            if (returnExecutingAssembly)
            {
                // Replaces the extension, so C:\App\Host.exe leads to C:\App\Host.plugins.xml.
                sXmlFile = Path.ChangeExtension(pat, "plugins.xml");
            }
            else
            {
                // Without an entry assembly the file is DefaultPluginFile next to the executing
                // assembly, for example C:\App\Default.Plugins.Xml.
                sXmlFile = Path.Combine(Path.GetDirectoryName(pat), DefaultPluginFile);
            }
            // The path is rooted, so the instance overload's Path.Combine with the executable
            // folder keeps it unchanged, while component files are still resolved against that
            // folder.
            return s_defaultProvider.EnumeratePlugins<T>(sXmlFile);
        }

        /// <summary>
        /// Find all plugins referenced in an xml file
        /// </summary>
        public List<Type> EnumeratePlugins<T>(string xmlFile)
        {
            // Component files named in the XML are resolved against the folder of the running
            // executable.
            var path = Path.GetDirectoryName(Application.ExecutablePath);
            return EnumeratePlugins<T>(xmlFile, path);
        }

        /// <summary>
        /// Find all plugins referenced in a datasource xml file.
        /// Assemblies not explicitly set in the xml file will be read from the specified `path`.
        /// </summary>
        public List<Type> EnumeratePlugins<T>(string xmlFile, string path)
        {
            return EnumeratePlugins<T>(xmlFile, path, false);
        }

        /// <summary>
        /// Get list of assemblies loaded by the configuration
        /// </summary>
        /// <returns></returns>
        public List<AssemblyLookup> GetAssemblies()
        {
            // A copy of the last loaded set, in the set's enumeration order.
            return new List<AssemblyLookup>(m_pluginConfigs.Assemblies);
        }

        /// <summary>
        /// Get the assembly settings for a specific plugin type
        /// </summary>
        /// <param name="pluginType"></param>
        /// <returns></returns>
        public PluginAssemblySettingList GetAssemblySettings(Type pluginType)
        {
            foreach (var a in m_pluginConfigs.Assemblies)
            {
                var filename = Path.GetFileNameWithoutExtension(a.AssemblyName);
                if (!string.IsNullOrEmpty(filename) && string.Equals(pluginType.Assembly.GetName().Name, filename, StringComparison.OrdinalIgnoreCase))
                {
                    return a.PluginAssemblySettings;
                }
            }

            // An empty list, never null, so callers can index it and get null for every key.
            return new PluginAssemblySettingList();
        }

        /// <summary>
        /// Find all plugins referenced in a datasource xml file.
        /// Assemblies not explicitly set in the xml file will be read from the specified `path`.
        /// </summary>
        public List<Type> EnumeratePlugins<T>(string xmlFile, string path, bool reflectionOnly)
        {
            var debug = false;
            return EnumeratePlugins<T>(xmlFile, path, reflectionOnly, debug);
        }

        /// <summary>
        /// Find all plugins referenced in a datasource xml file.
        /// Assemblies not explicitly set in the xml file will be read from the specified `path`.
        /// </summary>
        public List<Type> EnumeratePlugins<T>(string xmlFile, string path, bool reflectionOnly, bool debug)
        {

            // If xmlFile is already rooted, Combine returns it unchanged, and path then only
            // affects component files.
            var sXmlFile = Path.Combine(path, xmlFile);
            List<Type> collection;

            if (debug)
            {
                // With debug set, a sibling file with Debug inserted before the extension is
                // preferred when it exists: Default.Plugins.Xml becomes Default.Plugins.Debug.Xml.
                // A file without an extension is never swapped.
                var ext = Path.GetExtension(sXmlFile);
                if (!string.IsNullOrEmpty(ext))
                {
                    var debugSXmlFile = Path.ChangeExtension(sXmlFile, "Debug" + ext);
                    if (File.Exists(debugSXmlFile))
                    {
                        sXmlFile = debugSXmlFile;
                    }
                }
            }

            lock (this)
            {
                var t = typeof(T);
                // A cached result for T is returned as it is, whatever xmlFile, path or
                // reflectionOnly this call passes.
                if (!m_lstPlugins.TryGetValue(t, out collection))
                {
                    // The cache entry is added before scanning, so types found before an assembly
                    // fails stay cached, and the failed assembly is not retried.
                    if (Load(sXmlFile))
                    {
                        collection = new List<Type>();
                        m_lstPlugins.Add(t, collection);
                        foreach (var i in m_pluginConfigs.Assemblies)
                        {
                            // Disabled lookups are skipped without loading.
                            if (!i.Enabled) continue;
                            try
                            {
                                if (reflectionOnly)
                                {
                                    // The resolver is attached for each assembly and detached in
                                    // finally, so dependencies of reflection-only loads are
                                    // resolved only while this body runs, including when it leaves
                                    // early through continue.
                                    AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += OnCurrentDomainReflectionOnlyAssemblyResolve;
                                }

                                Behavior behavior = null;
                                if (!string.IsNullOrEmpty(i.BehaviorName))
                                {
                                    // Apply behavior
                                    behavior = m_pluginConfigs.Behaviors[i.BehaviorName];
                                    // A matching ignored interface skips the whole assembly for
                                    // this requested type only; other types still scan it.
                                    if (behavior != null)
                                    {
                                        // Check if this assembly has an ignored interface
                                        if (behavior.IgnoredInterfaces.Contains(t.Name))
                                        {
                                            continue;
                                        }
                                    }
                                }

                                // A rooted AssemblyName replaces path in Combine; a missing file
                                // is skipped without logging.
                                var f = Path.Combine(path, i.AssemblyName);
                                if (!File.Exists(f))
                                {
                                    continue;
                                }
                                // LoadFrom loads the file into this domain for execution;
                                // ReflectionOnlyLoadFrom allows inspection only, and types found
                                // that way cannot be instantiated through CreatePlugin.
                                var assembly = reflectionOnly ? Assembly.ReflectionOnlyLoadFrom(f) : Assembly.LoadFrom(f);

                                var isInterface = t.IsInterface;
                                // Only public types are considered; a load or type-load exception
                                // here is caught below and ends the scan of this assembly alone.
                                var types = assembly.GetExportedTypes();
                                foreach (var realType in types)
                                {
                                    if (behavior != null)
                                    {
                                        // Check if this class was ignored explicitly
                                        if (behavior.IgnoredTypes.Contains(realType.Name))
                                        {
                                            continue;
                                        }
                                    }

                                    // Interfaces are matched with IsImplementationOf and classes
                                    // with IsSubclassOf, which is false for T itself, so T is
                                    // never returned.
                                    if (isInterface)
                                    {
                                        if (realType.IsImplementationOf(t))
                                        {
                                            collection.Add(realType);
                                        }
                                    }
                                    else //isType
                                    {
                                        if (realType.IsSubclassOf(t))
                                        {
                                            collection.Add(realType);
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Errors are logged only when a debug logger exists; either way
                                // the loop moves on to the next assembly, and finally still
                                // detaches the resolver.
                                if (m_logger.Debug == null) continue;
                                var un = "Error while discovering plugins of type " + t.FullName + " from assembly: " +
                                        Path.Combine(path, i.AssemblyName);
                                m_logger.Debug.Value.Trace(e, un);
                            }
                            finally
                            {
                                if (reflectionOnly)
                                {
                                    AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= OnCurrentDomainReflectionOnlyAssemblyResolve;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A missing or unreadable file gives an empty result that is not cached,
                        // so a later call for the same type tries the load again.
                        if (m_logger.Debug != null)
                            m_logger.Debug.Value.Trace("Loading of " + sXmlFile + " has failed.");
                        collection = new List<Type>();
                    }
                }
            }

            // Callers get a copy, so changing it never alters the cache.
            return new List<Type>(collection);
        }

        /// <summary>
        /// Gets the plugin types found in the given assemblies
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="assemblyFileNames">Assemblies to inspect.</param>
        /// <param name="reflectionOnly"></param>
        /// <returns></returns>
        public List<Type> EnumeratePlugins<T>(List<String> assemblyFileNames, bool reflectionOnly)
        {
            // Shares the cache with the XML overloads: if T was already enumerated from a
            // configuration, these files are not inspected at all.
            var t = typeof(T);
            List<Type> lstTypes;

            lock (this)
            {
                if (!m_lstPlugins.TryGetValue(t, out lstTypes))
                {
                    lstTypes = new List<Type>();

                    // Each file goes through the single-file overload, which does not use the
                    // cache; results are concatenated in list order, so a file listed twice
                    // contributes its types twice.
                    assemblyFileNames.Select(p => EnumeratePlugins<T>(p, reflectionOnly)).ToList().ForEach(collection => lstTypes.AddRange(collection));

                    // Cached even when empty, so later calls for T with other files return this
                    // result.
                    m_lstPlugins.Add(t, lstTypes);
                }
            }
            return new List<Type>(lstTypes);
        }

        /// <summary>
        /// Gets the collection of types that implements or derive the T parameter in the module/assembly given in parameter.
        /// </summary>
        /// <typeparam name="T">Type or interface that is implemented by the collection of types to be returned.</typeparam>
        /// <param name="assemblyFileName">Assembly/module to inspect for plug-ins, the assembly must exists in the same path
        /// as the application.</param>
        /// <param name="reflectionOnly"></param>
        /// <returns></returns>
        public IList<Type> EnumeratePlugins<T>(string assemblyFileName, bool reflectionOnly)
        {
            // No cache and no configuration: the path is used as given, and a relative one is
            // resolved against the process's current directory.
            var t = typeof(T);
            var asmTypes = new List<Type>();

            try
            {
                if (reflectionOnly)
                {
                    // The resolver lives only for this call; finally detaches it even when loading
                    // throws.
                    AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += OnCurrentDomainReflectionOnlyAssemblyResolve;
                }

                if (File.Exists(assemblyFileName))
                {
                    var asm = reflectionOnly ? Assembly.ReflectionOnlyLoadFrom(assemblyFileName) : Assembly.LoadFrom(assemblyFileName);
                    foreach (var realType in asm.GetExportedTypes())
                    {
                        if (t.IsInterface)
                        {
                            if (realType.IsImplementationOf(t))
                            {
                                m_logger.Info?.Trace(("Adding type " + realType.FullName));
                                asmTypes.Add(realType);
                            }
                        }
                        else //isType
                        {
                            if (realType.IsSubclassOf(t))
                            {
                                m_logger.Info?.Trace(("Adding type " + realType.FullName));
                                asmTypes.Add(realType);
                            }
                        }
                    }
                }
                else
                {
                    // A missing file yields an empty list and a warning, not an exception.
                    m_logger.TraceWarning(("File does not exist '" + assemblyFileName + "'"));
                }
            }
            catch (Exception e)
            {
                // Load and type errors are logged at debug level and swallowed, so the returned
                // list may be empty or partial.
                m_logger.Debug?.Trace(e, ("Error while discovering plugins of type " + t.FullName + " from assembly: " + assemblyFileName));
            }
            finally
            {
                if (reflectionOnly)
                {
                    AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= OnCurrentDomainReflectionOnlyAssemblyResolve;
                }
            }
            return asmTypes;
        }

        ///<summary>
        /// Read and parse a plugin configuration xml file
        ///</summary>
        ///<param name="xmlFile">Input xml file to parse</param>
        public PluginConfiguration LoadConfiguration(string xmlFile)
        {
            PluginConfiguration config = null;

            // Null for a missing file, and also when deserializing throws, because config is
            // assigned only after Deserialize succeeds.
            if (!File.Exists(xmlFile))
            {
                return null;
            }

            try
            {
                using (var fs = new FileStream(xmlFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var sr = new StreamReader(fs))
                {
                    // XmlSerializer maps the root PluginConfiguration element and its Assembly,
                    // Behavior and Setting children through the attributes on those classes.
                    var ser = new XmlSerializer(typeof(PluginConfiguration));
                    config = (PluginConfiguration)ser.Deserialize(sr);
                }

                // Runtime additions are merged only when no lookup with the same file name is
                // listed, by AssemblyLookup's name-only equality, so an XML entry and its settings
                // take precedence over AddAssembly.
                var foundAssemblies = from assembly in extraAssemblies
                                      where !config.Assemblies.Contains(assembly)
                                      select assembly;

                foreach (var current in foundAssemblies)
                {
                    config.Assemblies.Add(current);
                }

                // Runs after the merge so runtime additions get the search-path prefix too; since
                // they are shared objects, their AssemblyName stays changed for later loads.
                foreach (var i in config.Assemblies)
                {
                    FindProperPath(i);
                }
            }
            catch (Exception e)
            {
                // Logged as a warning and never rethrown.
                m_logger.TraceWarning(e, "Unable to load " + xmlFile);
            }
            return config;
        }

        private static Assembly OnCurrentDomainReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // A private static method, so the += and -= in the enumeration methods refer to the
            // same target.
            return DefaultReflectionOnlyAssemblyResolveHandler(sender, args);
        }

        public static Assembly DefaultReflectionOnlyAssemblyResolveHandler(object sender, ResolveEventArgs args)
        {
            // ApplyPolicy applies binding redirects and policy to the requested name before
            // ReflectionOnlyLoad loads it into the reflection-only context.
            var name = AppDomain.CurrentDomain.ApplyPolicy(args.Name);
            try
            {
                return Assembly.ReflectionOnlyLoad(name);
            }
            catch (FileNotFoundException)
            {
                // Falls back to the folder of the assembly that asked for the dependency.
                var requesting = args.RequestingAssembly;
                if (requesting == null || string.IsNullOrEmpty(requesting.Location)) throw;
                var candidate = Path.Combine(Path.GetDirectoryName(requesting.Location), new AssemblyName(name).Name + ".dll");
                if (!File.Exists(candidate)) throw;
                return Assembly.ReflectionOnlyLoadFrom(candidate);
            }
        }
    }
}
