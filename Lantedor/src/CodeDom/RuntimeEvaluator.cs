using System;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Text;
using Microsoft.CSharp;

namespace Lantedor.CodeDom
{
    /// <summary>
    /// Compiles and runs C# code at run time.
    /// </summary>
    public class RuntimeEvaluator
    {
        /// <summary>
        /// Get the code compiler
        /// </summary>
		public ICodeCompiler Compiler
		{
			get
			{
				return _objCompiler;
			}
		}

        /// <summary>
        /// Get the compiler parameters.  These control how the cs is compiled.
        /// </summary>
		public CompilerParameters CompilerParams
		{
			get
			{
				return _objCompilerParams;
			}
		}

        #region Members

        private ICodeCompiler _objCompiler = new CSharpCodeProvider().CreateCompiler();
        private CompilerParameters _objCompilerParams = new CompilerParameters();

        #endregion

        #region Constructor/Destructor

        /// <summary>
        /// Initialize the evaluator by setting up the reference to libraries
        /// and setting the code generation properties.
        /// </summary>
        public RuntimeEvaluator()
        {
            _objCompilerParams.ReferencedAssemblies.Add("System.dll");
            _objCompilerParams.ReferencedAssemblies.Add("System.Data.dll");
            _objCompilerParams.ReferencedAssemblies.Add("System.Drawing.dll");
            _objCompilerParams.ReferencedAssemblies.Add("System.Windows.Forms.dll");
            _objCompilerParams.ReferencedAssemblies.Add("System.XML.dll");
            //
            _objCompilerParams.GenerateExecutable = false;
            _objCompilerParams.GenerateInMemory = true;
        }

        #endregion

        #region Method

        /// <summary>
        /// Given a text expression, evaluate it, return the result.
        /// </summary>
        /// <param name="in_strExpression">The expression to evaluate</param>
        /// <returns>Return true or false depending on the result</returns>
        public bool EvaluateExpression(string in_strExpression)
        {
            try
            {
                string expression = "return (" + in_strExpression + " );";
                object result = null;
                string compilationErrors = string.Empty;
                if (ExecuteCode(expression, out result, out compilationErrors))
                {
                    if (result != null)
                    {
                        return Convert.ToBoolean(result);
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Given the body of a method, we generate a class _Evaluator with a
        /// method "__RuntimeMethod" holding that body, compile it and invoke the method.
        /// </summary>
        /// <param name="in_strCode">The code we'd like to execute</param>
        /// <param name="out_objResult">The result of the evaluation</param>
        /// <param name="out_strCompilationError">The compilation errors, if any</param>
        /// <remarks>
        /// SECURITY WARNING: Only use this function when you trust the cs to be executed. Remember
        /// that the cs can do anything that .NET allows any program to do, unless you take
        /// steps to sandbox it. 
        /// </remarks>
        /// <returns>true if the evaluation succeeded</returns>
        public bool ExecuteCode(string in_strCode, out object out_objResult, out string out_strCompilationError)
        {
            out_objResult = null;
            out_strCompilationError = string.Empty;
            try
            {
                StringBuilder objFunctionBody = GenerateFileFromBody(in_strCode);
                CompilerResults objCompilerResults = _objCompiler.CompileAssemblyFromSource(_objCompilerParams, objFunctionBody.ToString());

                // If the compile failed (i.e. the cs was bad), return now
                if (objCompilerResults.Errors.HasErrors)
                {
                    // Get the error messages
                    foreach (CompilerError objCompilerError in objCompilerResults.Errors)
                    {
                        out_strCompilationError += objCompilerError.ErrorText + "\r\n";
                    }

                    return false;
                }

                // Now that we've compiled the cs, invoke the method
                Assembly objAssembly = objCompilerResults.CompiledAssembly;
                object objCustomFunction = objAssembly.CreateInstance("Lantedor.Library.CodeDom._Evaluator");
                MethodInfo objMethodInfo = objCustomFunction.GetType().GetMethod("__RuntimeMethod");

                // Now call our method
                out_objResult = objMethodInfo.Invoke(objCustomFunction, null);

                return true;
            }
            catch (Exception ex)
            {
                out_strCompilationError = ex.ToString();
            }

            return false;
        }

        /// <summary>
        /// Return the body of the method we'd like to compile.  This method takes
        /// some cs and creates a complete cs that we'd like to compile.
        /// </summary>
        /// <param name="in_strFunctionBody">The body of the method to compile</param>
        /// <returns>The complete cs based on the method</returns>
        private StringBuilder GenerateFileFromBody(string in_strFunctionBody)
        {
            StringBuilder objReturn = new StringBuilder();

            // Put together a complete cs based on the method we'd
            // like to run.  We basically create a new class and
            // method.
            objReturn.Append("using System; \n");
            objReturn.Append("using System.Collections; \n");
            objReturn.Append("using System.Diagnostics; \n");
            objReturn.Append("using System.IO; \n");
            objReturn.Append("using System.Runtime.InteropServices; \n");
            objReturn.Append("using System.Text; \n");
            objReturn.Append("using System.Text.RegularExpressions; \n");
            objReturn.Append("using System.Windows.Forms; \n");
            objReturn.Append("using System.Threading; \n");
            objReturn.Append("using System.Xml.Serialization; \n");
            //
            // Create the class
            objReturn.Append("namespace Lantedor.Library.CodeDom { \n");
            objReturn.Append("  public class _Evaluator { \n");
            //
            // Create the method
            objReturn.Append("    public object __RuntimeMethod() { ");
            objReturn.Append(in_strFunctionBody);
            objReturn.Append(" } } }");

            return objReturn;
        }

        #endregion
    }
}
