/*
 * Builds, loads and forwards calls to a proxy assembly compiled at runtime from a C# template. The
 * static constructor decides whether the proxy DLL beside this assembly must be regenerated, fills
 * in the template's placeholders, and compiles it with CompileCodes. InitializeMethods then loads
 * the DLL, looks up four methods by reflection and creates one proxy instance. Every instance of
 * this class shares that one static proxy, and each public method invokes its stored method on it.
 */
using System;

namespace Subassembly {
    internal class AnschlussPunktGehweg_V2021 {
        private static object _subassemblyProxy;
        private static System.Reflection.MethodInfo _DrawMethod;
        private static System.Reflection.MethodInfo _GetLogicalNamesMethod;
        private static System.Reflection.MethodInfo _GetInputParametersMethod;
        private static System.Reflection.MethodInfo _GetOutputParametersMethod;


        static AnschlussPunktGehweg_V2021()
        {
            _subassemblyProxy = null;

            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            //// Compile the subassembly codes into a DLL
            string currentAssemblyFolder = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // The proxy DLL lives in this assembly's folder, but the template is looked up in the
            // host executable's folder.
            string subassemblyDLL = System.IO.Path.Combine(currentAssemblyFolder, "f0cc1774369542499768c8ebbc5a1f2b_Proxy.dll");

            string entryAssemblyFolder = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string tplFile = System.IO.Path.Combine(entryAssemblyFolder, "ProxyDllTemplate.tpl");

            bool generateDll = false;
            // The DLL is rebuilt when it is missing, or when the template was written after it.
            if (!System.IO.File.Exists(subassemblyDLL))
                generateDll = true;
            else if (System.IO.File.Exists(tplFile))
            {
                DateTime dll_t = System.IO.File.GetLastWriteTime(subassemblyDLL);
                DateTime tpl_t = System.IO.File.GetLastWriteTime(tplFile);
                if (dll_t < tpl_t)
                    generateDll = true;
            }
            else
            {
                // When the DLL exists but no template is found, the constructor returns here, so
                // the existing DLL is not loaded and every method field stays null.
                return;
            }

            if (generateDll)
            {
                string src_Code = System.IO.File.ReadAllText(tplFile);
                // Each placeholder is replaced at every place it occurs in the template text.
                src_Code = src_Code.Replace("%SubassemblyClassName_Proxy%", "AnschlussPunktGehweg_V2021");
                src_Code = src_Code.Replace("%XamlFileName_Proxy%", "f0cc1774369542499768c8ebbc5a1f2b");
                src_Code = src_Code.Replace("%Version_Proxy%", "13.0.1361.0");

                string formDll = "System.Windows.Forms.dll";
                string csharpDLL = "Microsoft.CSharp.dll";
                string systemDLL = "System.dll";
                string[] dllFiles = { formDll, csharpDLL, systemDLL };

                // A stale DLL is deleted first so that the compiler writes a fresh file at the
                // same path.
                if (System.IO.File.Exists(subassemblyDLL))
                    System.IO.File.Delete(subassemblyDLL);

                // generate the subassembly DLL through the src codes
                CompileCodes(src_Code, dllFiles, subassemblyDLL);
            }

            // Any exception thrown during static construction reaches callers wrapped in a
            // TypeInitializationException.
            InitializeMethods(subassemblyDLL);
        }

        private static void InitializeMethods(string dllFile)
        {

            try
            {
                var dll = System.Reflection.Assembly.LoadFrom(dllFile);
                string modelClassType = "Autodesk.SubassemblyComposer.CivilRuntime.AnschlussPunktGehweg_V2021";
                // Passing true makes GetType throw when the class is absent, and the catch below
                // wraps that error with the DLL path.
                var type = dll.GetType(modelClassType, true);


                // GetMethod returns null instead of throwing when no public method has that name.
                _DrawMethod = type.GetMethod("Draw");
                _GetLogicalNamesMethod = type.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = type.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = type.GetMethod("GetOutputParameters");

                _subassemblyProxy = Activator.CreateInstance(type);
            
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Failed to load the proxy from " + dllFile + "!", ex);
            }

        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {

            // The third argument asks the compiler to include debug information, and the DLL is
            // written to outputDLLPath.
            System.CodeDom.Compiler.CompilerParameters parameters = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parameters.GenerateExecutable = false;


            Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider();
            try
            {
                var results = provider.CompileAssemblyFromSource(parameters, new string[] { sourceCodes });

                if (results.Errors.HasErrors)
                {
                    // The message lists each compiler error on its own line, using each error's
                    // text form.
                    throw new ApplicationException("Failed to compile assembly from source!" + System.Environment.NewLine + string.Join(System.Environment.NewLine, System.Linq.Enumerable.Cast<System.CodeDom.Compiler.CompilerError>(results.Errors)));
                }
            }
            finally
            {
                // The finally block disposes the provider whether compilation succeeds or throws.
                if (provider != null)
                    provider.Dispose();
            }

        }

        public void Draw()
        {
            // The call passes no arguments and discards any return value, and the three methods
            // below do the same.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
    }
}
