/*
 * Lets component assemblies declare, at assembly level, that a key maps to one of their types, and
 * lets the host find these declarations across a list of files. Find creates a temporary AppDomain
 * rooted at the process binaries folder and hands it the key and file list through domain data. A
 * callback in that domain loads each file and collects a file name and type full name pair for
 * every attribute whose key equals the one supplied. Find then reads the pairs back as plain
 * strings and unloads the domain, so the searched files do not stay loaded in the caller's domain.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Lantedor.Utils;

namespace Lantedor.Reflection
{
	/// <summary>
    /// AttributeUsage for the assembly level attribute
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	[Obfuscation(Exclude = true)]
    public class AssemblyLevelMappingAttribute : Attribute
	{
		/// <summary>
		/// Names of the domain data slots that carry the key, the file list and the result between
		/// the two domains.
		/// </summary>
		private const string KeyProperty = "Key";
		private const string ProbingProperty = "Probing";
		private const string ReflectionResult = "ReflectionResult";

		/// <summary>
		/// Gets the key.
		/// </summary>
		/// <value>The key.</value>
		public object Key { get; private set; }

		/// <summary>
		/// Gets the value.
		/// </summary>
		/// <value>The value.</value>
		public Type Value { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="AssemblyLevelMappingAttribute"/> class.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="value">The value.</param>
		public AssemblyLevelMappingAttribute(object key, Type value)
		{
			Key = key;
			Value = value;
		}

		/// <summary>
		/// Finds the specified key and probing strategy.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="assembliesToProbe">The assemblies to probe.</param>
		/// <returns></returns>
        public static Mappings Find(object key,
                                    System.Collections.Generic.IEnumerable<String> assembliesToProbe)
		{
			if (key == null) throw new ArgumentNullException("key");
			if (assembliesToProbe == null) throw new ArgumentNullException("assembliesToProbe");

			var setup = new AppDomainSetup { ApplicationBase = Utilities.GetCurrentProcessBinariesPath() };
			var appDom = AppDomain.CreateDomain("Reflection", null, setup);
			try
			{
				// SetData on the new domain marshals its value across, so the key and file list
				// must be serializable; the callback reads them back from domain data instead of
				// capturing locals.
				appDom.SetData(KeyProperty, key);
				appDom.SetData(ProbingProperty, assembliesToProbe);
				CrossAppDomainDelegate action = delegate
				{
					var ret = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();

					var suppliedKey = AppDomain.CurrentDomain.GetData(KeyProperty);

					var probing = AppDomain.CurrentDomain.GetData(ProbingProperty) as System.Collections.Generic.IEnumerable<String>;
					if (probing != null)
					{
						foreach (var file in probing)
						{
							try
							{
								// A file that cannot be loaded, or whose attributes cannot be
								// read, is skipped silently, and the remaining files are still
								// searched.
								var asm = Assembly.LoadFrom(file);
								foreach (var attr in asm.GetCustomAttributes(typeof(AssemblyLevelMappingAttribute), false))
								{
									var mappingAttribute = attr as AssemblyLevelMappingAttribute;
									// Static object.Equals compares boxed keys by value, so a key
									// of 5 matches an attribute declared with 5, and a string key
									// matches an equal string.
									if (mappingAttribute != null && Equals(mappingAttribute.Key, suppliedKey))
									{
										// Only strings are stored, so the result can cross back
										// without loading the component assemblies into the
										// calling domain.
										ret.Add(
											new System.Collections.Generic.KeyValuePair<string, string>(file,
																		  mappingAttribute.Value.FullName));
									}
								}
							}
							catch (Exception)
							{ }
						}
					}
					AppDomain.CurrentDomain.SetData(ReflectionResult, ret);
				};

				appDom.DoCallBack(action);

				// One mapping per matching attribute, in file order; no match gives an empty
				// collection.
				var res = (appDom.GetData(ReflectionResult) as System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>);
				return new Mappings(res);
			}
			finally
			{
				// Runs even when the callback throws, releasing every assembly loaded for the
				// search.
				AppDomain.Unload(appDom);
			}
		}

        /// <summary>
        /// Class Mapping
        /// </summary>
        public class Mapping
		{
			/// <summary>
			/// Gets the assembly file.
			/// </summary>
			/// <value>The assembly file.</value>
			public string AssemblyFile { get; internal set; }

			/// <summary>
			/// Gets the type full name.
			/// </summary>
			/// <value>The type full name.</value>
			public string TypeFullName { get; internal set; }
		}

        /// <summary>
        /// Class Mappings
        /// </summary>
        public class Mappings : System.Collections.ObjectModel.ReadOnlyCollection<Mapping>
		{
			/// <summary>
			/// Initializes a new instance of the <see cref="Mappings"/> class.
			/// </summary>
			/// <param name="mappings">The mappings.</param>
			public Mappings(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> mappings)
				: base(new System.Collections.Generic.List<Mapping>())
			{
				// Entries are added only here, through the protected Items list; callers see a
				// read-only collection.
				Fill(mappings);
			}

			private void Fill(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> mappings)
			{
				foreach (var map in mappings)
				{
					Items.Add(new Mapping { AssemblyFile = map.Key, TypeFullName = map.Value });
				}
			}
		}
	}
}
