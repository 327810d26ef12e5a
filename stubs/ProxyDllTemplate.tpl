// Stand-in for the proxy template that the host CAD program ships beside its executable; the host
// is not rebuilt here. The plug-in replaces the three tokens and compiles this into the proxy DLL.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        private static void Write(string call)
        {
            Console.WriteLine(call + " %SubassemblyClassName_Proxy% %XamlFileName_Proxy% %Version_Proxy%");
        }

        public void GetLogicalNames()
        {
            Write("GetLogicalNames");
        }

        public void GetInputParameters()
        {
            Write("GetInputParameters");
        }

        public void GetOutputParameters()
        {
            Write("GetOutputParameters");
        }

        public void Draw()
        {
            Write("Draw");
        }
    }
}
