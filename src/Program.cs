/*
 * Installs and removes a set of .apx add-on files in the ArchiCAD installations found on the
 * machine. Main reads the first argument and calls unInstallExtension or installExtension once for
 * each file name and major version. Both helpers locate the installation folder through one of two
 * registry lookups. They then pick the top-level subfolder that holds the most .apx files and work
 * inside its SolriTia subfolder. Removal ignores every error, while installation shows any error
 * in a message box and reports failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;

namespace SolriTia.ArchiCADInstaller
{
    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        static void Main(string[] parameters)
        {
            bool uninstall = false;

            if (parameters.Length !=0)
            {
                // Only the first argument is checked, ignoring case, so "/uninst", "/Uninstall"
                // and "/UNINSTALL" all select removal.
                if (parameters[0].ToLower().StartsWith("/uninst"))
                {
                    uninstall = true;
                }
            }

            if (uninstall)
            {
                // Removal covers every file name this program knows, for versions 17 to 30, and
                // each call fails on its own without stopping the rest.
                unInstallExtension("SolriTia17_64.apx", "17");
                unInstallExtension("SolriTia18_64.apx", "18");
                unInstallExtension("SolriTia19_64.apx", "19");
                unInstallExtension("SolriTia20_64.apx", "20");
                unInstallExtension("SolriTia21_64.apx", "21");
                unInstallExtension("SolriTia22_64.apx", "22");
                unInstallExtension("SolriTia23_64.apx", "23");
                unInstallExtension("SolriTia24_64.apx", "24");
                unInstallExtension("SolriTia_ArchiCAD21_Extension.apx", "21");
                
                unInstallExtension("SolriTia_ArchiCAD22_Extension.apx", "22");
                unInstallExtension("SolriTia_ArchiCAD23_Extension.apx", "23");
                unInstallExtension("SolriTia_ArchiCAD24_Extension.apx", "24");
                unInstallExtension("SolriTia_ArchiCAD25_Extension.apx", "25");
                unInstallExtension("SolriTia_ArchiCAD26_Extension.apx", "26");
                unInstallExtension("SolriTia_ArchiCAD27_Extension.apx", "27");
                unInstallExtension("SolriTia_ArchiCAD28_Extension.apx", "28");
                unInstallExtension("SolriTia_ArchiCAD29_Extension.apx", "29");
                unInstallExtension("SolriTia_ArchiCAD30_Extension.apx", "30");

            }
            else
            {
                List<bool> installed = new List<bool>();

                // Before installing, older add-on files for versions 17 to 23 are removed, and the
                // current extension is then copied for versions 24 to 30.
                unInstallExtension("SolriTia17_64.apx", "17");
                unInstallExtension("SolriTia18_64.apx", "18");
                unInstallExtension("SolriTia19_64.apx", "19");
                unInstallExtension("SolriTia20_64.apx", "20");
                unInstallExtension("SolriTia21_64.apx", "21");
                unInstallExtension("SolriTia22_64.apx", "22");
                unInstallExtension("SolriTia23_64.apx", "23");
                unInstallExtension("SolriTia24_64.apx", "24");
                unInstallExtension("SolriTia_ArchiCAD21_Extension.apx", "21");
                unInstallExtension("SolriTia_ArchiCAD22_Extension.apx", "22");
                unInstallExtension("SolriTia_ArchiCAD23_Extension.apx", "23");
                // Each install attempt is separate, so a missing version or a failed copy still
                // lets the later versions be tried.
                installed.Add(installExtension("SolriTia_ArchiCAD24_Extension.apx", "24"));
                installed.Add(installExtension("SolriTia_ArchiCAD25_Extension.apx", "25"));
                installed.Add(installExtension("SolriTia_ArchiCAD26_Extension.apx", "26"));
                installed.Add(installExtension("SolriTia_ArchiCAD27_Extension.apx", "27"));
                installed.Add(installExtension("SolriTia_ArchiCAD28_Extension.apx", "28"));
                installed.Add(installExtension("SolriTia_ArchiCAD29_Extension.apx", "29"));
                installed.Add(installExtension("SolriTia_ArchiCAD30_Extension.apx", "30"));
            }
        }

        /// <summary>
        /// Deletes filename from the SolriTia folder of one version's installation and removes that
        /// folder once it holds no files. All exceptions are swallowed, so a missing version or a
        /// locked file leaves no trace.
        /// </summary>
        static void unInstallExtension(string filename, string targetversion)
        {
            try
            {
                // The 64-bit open-command key is tried first, and the DefaultIcon key is used only
                // when it gives no folder.
                DirectoryInfo archicadInstDir = getArchiCADInstallationFolder(targetversion);
                if (archicadInstDir == null)
                {
                    archicadInstDir = getArchiCADInstallationFolderV23(targetversion);
                }

                if (archicadInstDir != null)
                {

                    // Every .apx file below the installation is gathered to find the add-on folder
                    // that holds most of them.
                    FileInfo[] apxFiles = archicadInstDir.GetFiles("*.apx", SearchOption.AllDirectories);
                    if (apxFiles.Length == 0)
                    {
                        return;
                    }

                    // Each .apx file adds one entry here, namely the top-level subfolder that
                    // contains it. A folder with three such files therefore appears three times.
                    List<DirectoryInfo> directories = new List<DirectoryInfo>();

                    foreach (FileInfo apxFile in apxFiles)
                    {
                        DirectoryInfo pDir = apxFile.Directory;
                        int steps = 0;
                        do
                        {
                            steps++;
                            // Walks up from the file's folder until reaching the folder directly
                            // below the installation folder. The walk is capped at 101 steps and
                            // ends at the root.
                            if (pDir.Parent.FullName == archicadInstDir.FullName)
                            {
                                directories.Add(pDir);
                                break;
                            }
                            pDir = pDir.Parent;
                        } while (steps <= 100 && pDir.Parent != null);
                    }

                    // Entries are grouped by folder name. Since all are direct children of the
                    // same folder, the size of a group equals the number of .apx files beneath
                    // that folder.
                    Dictionary<string, List<DirectoryInfo>> dicList = new Dictionary<string, List<DirectoryInfo>>();
                    foreach (DirectoryInfo di in directories)
                    {
                        if (!dicList.ContainsKey(di.Name))
                        {
                            dicList.Add(di.Name, new List<DirectoryInfo>());
                        }

                        dicList[di.Name].Add(di);

                    }
                    List<List<DirectoryInfo>> list = new List<List<DirectoryInfo>>();
                    foreach (KeyValuePair<string, List<DirectoryInfo>> group in dicList)
                    {
                        list.Add(group.Value);
                    }
                    // Groups are sorted largest first, so with groups of 5 and 2 the folder with 5
                    // files is chosen. If no file lies below a subfolder, the list is empty, First
                    // throws and the catch ends the call.
                    list.Sort(new DirectoryListComparer());

                    // The add-on file lives in a SolriTia subfolder of the chosen add-on folder.
                    string tarPath = list.First().First().FullName + "\\SolriTia";
                    if (!Directory.Exists(tarPath))
                    {
                        return;
                    }

                    string tarFullname = Path.Combine(tarPath, filename);

                    if (File.Exists(tarFullname))
                    {
                        File.Delete(tarFullname);
                    }

                    // Only files are counted here. A SolriTia folder that still holds subfolders
                    // makes Directory.Delete throw, and the catch below absorbs it.
                    if (!Directory.EnumerateFiles(tarPath).Any())
                    {
                        Directory.Delete(tarPath);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Folder of the running executable, where the .apx files to install are expected to sit.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
        }

        /// <summary>
        /// Copies filename from the executable's folder into the SolriTia folder of the chosen
        /// version's add-on folder. Returns true only after the copy has been made. A missing
        /// installation, a missing source file or any exception gives false, and exceptions are
        /// also shown to the user.
        /// </summary>
        static bool installExtension(string filename, string targetversion)
        {
            try
            {

                DirectoryInfo archicadInstDir = getArchiCADInstallationFolder(targetversion);
                if (archicadInstDir == null)
                {
                    archicadInstDir = getArchiCADInstallationFolderV23(targetversion);
                }
                if (archicadInstDir != null)
                {
                    FileInfo[] apxFiles = archicadInstDir.GetFiles("*.apx", SearchOption.AllDirectories);
                    if (apxFiles.Length == 0)
                    {
                        return false;
                    }

                    List<DirectoryInfo> directories = new List<DirectoryInfo>();

                    foreach (FileInfo apxFile in apxFiles)
                    {
                        DirectoryInfo pDir = apxFile.Directory;
                        int steps = 0;
                        do
                        {
                            steps++;
                            if (pDir.Parent.FullName == archicadInstDir.FullName)
                            {
                                directories.Add(pDir);
                                break;
                            }
                            pDir = pDir.Parent;
                        } while (steps <= 100 && pDir.Parent != null);
                    }

                    Dictionary<string, List<DirectoryInfo>> dicList = new Dictionary<string, List<DirectoryInfo>>();
                    foreach (DirectoryInfo di in directories)
                    {
                        if (!dicList.ContainsKey(di.Name))
                        {
                            dicList.Add(di.Name, new List<DirectoryInfo>());
                        }

                        dicList[di.Name].Add(di);

                    }
                    List<List<DirectoryInfo>> list = new List<List<DirectoryInfo>>();
                    foreach (KeyValuePair<string, List<DirectoryInfo>> group in dicList)
                    {
                        list.Add(group.Value);
                    }
                    list.Sort(new DirectoryListComparer());

                    // The SolriTia folder is created when absent, unlike removal, which stops at
                    // that point.
                    string tarPath = list.First().First().FullName + "\\SolriTia";
                    if (!Directory.Exists(tarPath))
                    {
                        Directory.CreateDirectory(tarPath);
                    }

                    string tarFullname = Path.Combine(tarPath,filename);

                    // An existing copy is deleted first, because File.Copy without the overwrite
                    // flag throws when the target exists.
                    if (File.Exists(tarFullname))
                    {
                        try
                        {
                            File.Delete(tarFullname);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message);
                            return false;
                        }
                    }

                    // The source must sit beside the installer under the same file name it gets in
                    // the target folder.
                    string sourceFullname = Path.Combine(AssemblyDirectory, filename);
                    if (File.Exists(sourceFullname))
                    {
                        File.Copy(sourceFullname, tarFullname);
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the default value of the open command in HKEY_CLASSES_ROOT and returns the folder
        /// of the program it starts, or null when the key is absent or the value has fewer than 10
        /// characters.
        /// </summary>
        private static DirectoryInfo getArchiCADInstallationFolder(string version)
        {
            RegistryKey regkey = Registry.ClassesRoot.OpenSubKey("ArchiCAD-64.pln."+version+ "\\shell\\open\\command");
            if (regkey == null)
            {
                return null;
            }
            string path = regkey.GetValue(null).ToString().Trim();
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            if (path.Length<10)
            {
                return null;
            }
                

            // The value is expected to begin with a quoted path. For "\"C:\X\A.exe\" \"%1\"",
            // removing the first character and cutting at the next quote leaves C:\X\A.exe, whose
            // folder C:\X is returned.
            path = path.Substring(1);
            FileInfo archicadinstexe = new FileInfo(path.Substring(0, path.IndexOf("\"")));

            return archicadinstexe.Directory;

        }

        /// <summary>
        /// Second lookup, which reads the DefaultIcon value of the file type without the 64-bit
        /// suffix.
        /// </summary>
        private static DirectoryInfo getArchiCADInstallationFolderV23(string version)
        {
            RegistryKey regkey = Registry.ClassesRoot.OpenSubKey("ArchiCAD.pln." + version + "\\DefaultIcon");
            if (regkey == null)
            {
                return null;
            }
            string path = regkey.GetValue(null).ToString().Trim();
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            if (path.Length < 10)
            {
                return null;
            }



            
            // An icon entry has the form path,index, so for "C:\X\A.exe,0" the text before the
            // comma is C:\X\A.exe and C:\X is returned.
            FileInfo archicadinstexe = new FileInfo(path.Substring(0, path.IndexOf(",")));

            return archicadinstexe.Directory;
        }
    }


    /// <summary>
    /// Orders groups of directories by size, largest first, so that the folder with the most .apx
    /// files becomes the first element after sorting.
    /// </summary>
    public class DirectoryListComparer : IComparer<List<DirectoryInfo>>
    {
        public int Compare(List<DirectoryInfo> x, List<DirectoryInfo> y)
        {
            // The arguments are swapped to give descending order. Equal counts compare as 0, and
            // because List.Sort is not stable their order after sorting is not fixed.
            return y.Count.CompareTo(x.Count);
        }
    }

}
