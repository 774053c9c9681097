// Stand-in for an installed ArchiCAD, the CAD host that is not rebuilt here: it lays out an installation
// folder and registers it under HKEY_CLASSES_ROOT the way the setup program looks for it.
// Usage: ArchiCAD.exe VERSION FOLDER [legacy]
using System.IO;
using Microsoft.Win32;

namespace ArchiCADStandIn
{
    static class Program
    {
        static void Main(string[] parameters)
        {
            string version = parameters[0];
            string folder = Path.GetFullPath(parameters[1]);
            string exe = Path.Combine(folder, "ArchiCAD.exe");

            Directory.CreateDirectory(folder);
            File.WriteAllBytes(exe, new byte[0]);
            // The host's own add-ons, as empty .apx files in two subfolders of Add-Ons.
            foreach (string addOn in new[] { "Import-Export", "Tools" })
            {
                string addOnDir = Path.Combine(folder, "Add-Ons", addOn);
                Directory.CreateDirectory(addOnDir);
                File.WriteAllBytes(Path.Combine(addOnDir, addOn + ".apx"), new byte[0]);
            }

            bool legacy = parameters.Length > 2 && parameters[2] == "legacy";
            string keyName = legacy ? "ArchiCAD.pln." + version + "\\DefaultIcon" : "ArchiCAD-64.pln." + version + "\\shell\\open\\command";
            string value = legacy ? exe + ",0" : "\"" + exe + "\" \"%1\"";
            using (RegistryKey regkey = Registry.ClassesRoot.CreateSubKey(keyName))
            {
                regkey.SetValue(null, value);
            }
        }
    }
}
