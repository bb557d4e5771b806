/*
 * Answers ASP.NET Web API help-page questions from a compiler-generated XML documentation file.
 * The file is parsed once in the constructor, and one read-only navigator is kept for all lookups.
 * Each query turns the reflected controller or action into a documentation member ID, selects the
 * matching member element with XPath and returns the trimmed text of its summary, param or returns
 * child. A missing element or a non-reflected descriptor gives null.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web.Http.Controllers;
using System.Web.Http.Description;
using System.Xml.XPath;

namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Providers
{
    public class XmlDocumentationProvider : IDocumentationProvider
    {
        /// <summary>
        /// The "M:" and "T:" prefixes match the method and type IDs the compiler writes into the
        /// name attribute.
        /// </summary>
        private const string MethodExpression = "/doc/members/member[@name='M:{0}']";
        private const string ParameterExpression = "param[@name='{0}']";
        private const string TypeExpression = "/doc/members/member[@name='T:{0}']";
        private readonly XPathNavigator m_documentNavigator;

        public XmlDocumentationProvider(string documentPath)
        {
            if (documentPath == null)
            {
                throw new ArgumentNullException("documentPath");
            }
            // XPathDocument reads the whole file here, so a missing or malformed file makes the
            // constructor throw.
            XPathDocument xpath = new XPathDocument(documentPath);
            m_documentNavigator = xpath.CreateNavigator();
        }

        public virtual string GetDocumentation(HttpActionDescriptor actionDescriptor)
        {
            var methodNode = GetMethodNode(actionDescriptor);
            if (methodNode == null)
            {
                return null;
            }

            var summaryNode = methodNode.SelectSingleNode("summary");
            if (summaryNode != null)
            {
                // Value joins all text under the element, and Trim removes the line breaks and
                // indentation that surround doc-comment text.
                return summaryNode.Value.Trim();
            }
            return null;
        }

        public string GetDocumentation(HttpControllerDescriptor controllerDescriptor)
        {
            var controllerNode = GetControllerNode(controllerDescriptor);
            if (controllerNode == null)
            {
                return null;
            }

            var summaryNode = controllerNode.SelectSingleNode("summary");
            if (summaryNode != null)
            {
                return summaryNode.Value.Trim();
            }
            return null;
        }

        public virtual string GetDocumentation(HttpParameterDescriptor parameterDescriptor)
        {
            // Only reflected parameters carry the ParameterInfo needed to find the param element
            // by name. Any other parameter descriptor gives null.
            ReflectedHttpParameterDescriptor reflectedParameterDescriptor = parameterDescriptor as ReflectedHttpParameterDescriptor;
            if (reflectedParameterDescriptor != null)
            {
                var methodNode = GetMethodNode(reflectedParameterDescriptor.ActionDescriptor);
                if (methodNode != null)
                {
                    var parameterName = reflectedParameterDescriptor.ParameterInfo.Name;
                    // The parameter name is inserted into the XPath string as it is, inside single
                    // quotes.
                    var parameterNode = methodNode.SelectSingleNode(
                        string.Format(CultureInfo.InvariantCulture, ParameterExpression, parameterName));
                    if (parameterNode != null)
                    {
                        return parameterNode.Value.Trim();
                    }
                }
            }
            return null;
        }

        public string GetResponseDocumentation(HttpActionDescriptor actionDescriptor)
        {
            var methodNode = GetMethodNode(actionDescriptor);
            if (methodNode == null)
            {
                return null;
            }

            var returnsNode = methodNode.SelectSingleNode("returns");
            if (returnsNode != null)
            {
                return returnsNode.Value.Trim();
            }
            return null;
        }

        private static string GetMemberName(MethodInfo method)
        {
            // Builds the ID from the declaring type's full name and the method name. For example,
            // Get(int id) on Acme.PlatesController becomes
            // "Acme.PlatesController.Get(System.Int32)".
            var memberName = string.Format(CultureInfo.InvariantCulture, "{0}.{1}", method.DeclaringType.FullName, method.Name);
            var parameters = method.GetParameters();
            // A method with no parameters gets no parentheses at all, which matches how the
            // compiler writes parameterless member IDs.
            if (parameters.Length != 0)
            {
                var parameterTypeNames = parameters.Select(param => GetTypeName(param.ParameterType)).ToArray();

                memberName += string.Format(CultureInfo.InvariantCulture, "({0})", string.Join(",", parameterTypeNames));
            }
            return memberName;
        }

        private static string GetTypeName(Type type)
        {
            // Generic types use braces in documentation IDs. For example, List<int> has the
            // definition name "System.Collections.Generic.List`1", is cut at the backtick, and
            // ends up as "System.Collections.Generic.List{System.Int32}".
            if (type.IsGenericType)
            {
                Type genericType = type.GetGenericTypeDefinition();
                Type[] genericArguments = type.GetGenericArguments();
                string typeName = genericType.FullName;
                typeName = typeName.Substring(0, typeName.IndexOf('`'));
                // Arguments are resolved recursively, so nested generics such as List<List<int>>
                // get nested braces.
                string[] argumentTypeNames = genericArguments.Select(t => GetTypeName(t)).ToArray();
                // The doubled braces in the format string produce literal "{" and "}".
                return string.Format(CultureInfo.InvariantCulture, "{0}{{{1}}}", typeName, string.Join(",", argumentTypeNames));
            }
            return type.FullName;
        }

        private XPathNavigator GetControllerNode(HttpControllerDescriptor controllerDescriptor)
        {
            string selectExpression = string.Format(CultureInfo.InvariantCulture, TypeExpression, controllerDescriptor.ControllerType.FullName);
            return m_documentNavigator.SelectSingleNode(selectExpression);
        }

        private XPathNavigator GetMethodNode(HttpActionDescriptor actionDescriptor)
        {
            ReflectedHttpActionDescriptor reflectedActionDescriptor = actionDescriptor as ReflectedHttpActionDescriptor;
            // Only reflected actions expose a MethodInfo. Other action descriptors give null,
            // which every caller treats as "no documentation".
            if (reflectedActionDescriptor != null)
            {
                var memberName = GetMemberName(reflectedActionDescriptor.MethodInfo);
                string expression = string.Format(CultureInfo.InvariantCulture, MethodExpression, memberName);
                return m_documentNavigator.SelectSingleNode(expression);
            }
            return null;
        }
    }
}
