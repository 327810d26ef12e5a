using System;

namespace Example
{
    /// <summary>
    /// Stand-in for the host CAD program: it creates the plug-in by its name, as the host does, and
    /// makes the host's four calls in turn.
    /// </summary>
    internal class Program
    {
        private static void Main()
        {
            Type type = Type.GetType("Subassembly.AnschlussPunktGehweg_V2021, AnschlussPunktGehweg_V2021", true);
            // The class is internal, so it is created through reflection with nonPublic set.
            object subassembly = Activator.CreateInstance(type, true);
            foreach (string call in new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
                type.GetMethod(call).Invoke(subassembly, null);
        }
    }
}
