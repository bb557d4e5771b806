/*
 * Reads files that are embedded as manifest resources in one assembly. The assembly is passed in
 * directly or picked by a static factory: the calling, executing or entry assembly, or the
 * assembly that declares a given type. Each factory property returns a new reader on every access.
 * Every read builds the resource name from the assembly's simple name and the given file name,
 * opens that stream, and then either parses it as an XML schema or reads it to the end as text.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml.Schema;
using System.Xml.Serialization;
using Lantedor.Diagnostics;

namespace Lantedor.Reflection
{
    /// <summary>
    /// provide helper to read embedded file resource from assembly.
    /// </summary>
    public class EmbeddedResourceReader
    {
        /// <summary>
        /// create new EmbeddedResourceReader from calling assembly
        /// </summary>
        public static EmbeddedResourceReader Local => new EmbeddedResourceReader(Assembly.GetCallingAssembly());

        /// <summary>
        /// create new EmbeddedResourceReader from executing assembly
        /// </summary>
        public static EmbeddedResourceReader Executing => new EmbeddedResourceReader(Assembly.GetExecutingAssembly());

        /// <summary>
        /// create new EmbeddedResourceReader from entry assembly
        /// </summary>
        public static EmbeddedResourceReader Entry => new EmbeddedResourceReader(Assembly.GetEntryAssembly());

        /// <summary>
        /// create new EmbeddedResourceReader from a given type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static EmbeddedResourceReader FromType(Type type) => new EmbeddedResourceReader(Assembly.GetAssembly(type));

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="asm">the assembly to work on.</param>
        public EmbeddedResourceReader(Assembly asm)
        {
            // Stored without checks; Entry passes null when the process has no managed entry
            // assembly, and that only surfaces as an exception when a resource is first read.
            WorkingAssembly = asm;
        }

        /// <summary>
        /// Gets or sets the <see cref="Assembly"/> to work with.
        /// </summary>
        public Assembly WorkingAssembly { get; set; }

        /// <summary>
        /// generate a <see cref="Stream"/> from file that is embedded with the assembly
        /// </summary>
        /// <param name="simpleName"></param>
        /// <returns></returns>
        public Stream GetResStream(string simpleName)
        {
            // The resource name is the assembly's simple name, a dot, then simpleName, so for an
            // assembly named Foo.Plugins the name Schemas.Config.xsd opens
            // Foo.Plugins.Schemas.Config.xsd; GetManifestResourceStream yields null when no
            // resource has that exact name.
            return WorkingAssembly.GetManifestResourceStream(string.Format($"{WorkingAssembly.GetName().Name}.{simpleName}"));
        }

        /// <summary>
        /// read embedded file from assembly and return <see cref="XmlSchema"/>
        /// </summary>
        /// <param name="embeddedFileName"></param>
        /// <returns></returns>
        public XmlSchema GetResXmlSchema(string embeddedFileName)
        {
            // Because a handler is supplied, XmlSchema.Read reports schema errors to it instead of
            // throwing, and this empty handler drops them, so a schema with errors still comes
            // back.
            return GetResXmlSchema(embeddedFileName, EmptyValidationEventHandler);
        }

        private static void EmptyValidationEventHandler(object sender, ValidationEventArgs e) { }

        /// <summary>
        /// read embedded file from assembly and return <see cref="XmlSchema"/>
        /// </summary>
        /// <param name="embeddedFileName">embedded file name</param>
        /// <param name="handler">validation hander</param>
        /// <returns></returns>
        public XmlSchema GetResXmlSchema(string embeddedFileName, ValidationEventHandler handler)
        {
            using (Stream stream = GetResStream(embeddedFileName)) return XmlSchema.Read(stream, handler);
        }

        /// <summary>
        /// read file embedded with assembly and return html/xml/txt/etc
        /// </summary>
        /// <param name="embeddedFileName">the file name</param>
        /// <returns></returns>
        public string GetResText(string embeddedFileName)
        {
            // Encoding.Default is the system ANSI code page on .NET Framework; the StreamReader
            // below still switches to UTF-8 or UTF-16 when the resource starts with a byte order
            // mark.
            return GetResText(embeddedFileName, Encoding.Default);
        }


        /// <summary>
        /// generate text from an embedded file
        /// </summary>
        /// <param name="embeddedFileName">the file name</param>
        /// <param name="encoding">file encoding type</param>
        /// <returns></returns>
        public string GetResText(string embeddedFileName, Encoding encoding)
        {
            // ReadToEnd returns the whole resource as one string; an unmatched name gives a null
            // stream, and the StreamReader constructor then throws ArgumentNullException.
            using (StreamReader reader = new StreamReader(GetResStream(embeddedFileName), encoding)) return reader.ReadToEnd();
        }
    }
}
