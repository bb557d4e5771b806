/*
 * Root of the plugin XML file: each Assembly element becomes an AssemblyLookup in a set that drops
 * repeated file names, and each Behavior element becomes a named rule set that lookups refer to by
 * name.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;

namespace Lantedor.Reflection
{
	/// <summary>
	/// PluginConfiguration class
	/// </summary>
	[Serializable()]
	[XmlRoot("PluginConfiguration")]
	[Obfuscation(Exclude = true, ApplyToMembers = true, StripAfterObfuscation = true)]
	public class PluginConfiguration
	{
		/// <summary>
		/// Gets or sets the assemblies
		/// </summary>
		[XmlElement("Assembly")]
		public HashSet<AssemblyLookup> Assemblies
		{
			get { return m_assemblies; }
			set { m_assemblies = value; }
		}

		/// <summary>
		/// Gets or sets the behaviors
		/// </summary>
		[XmlElement("Behavior")]
		public BehaviorList Behaviors
		{
			get { return m_behaviors; }
			set { m_behaviors = value; }
		}

		/// <summary>
		/// Both collections start empty, so a file without Assembly or Behavior elements still
		/// yields empty collections rather than null.
		/// </summary>
		private HashSet<AssemblyLookup> m_assemblies = new HashSet<AssemblyLookup>();
		private BehaviorList m_behaviors = new BehaviorList();
	}
}
