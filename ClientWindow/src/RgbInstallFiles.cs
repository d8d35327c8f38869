using System;
using System.IO;
// Verwijdert de RGB-map die in de opgegeven bovenliggende map ligt, zonder koppelingen te volgen.
public static class RgbInstallFiles{
public static void RemoveTree(string root,string parent){
var full=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
// Deletes only when root's direct parent equals parent, compared case-insensitively.
if(!string.Equals(Path.GetDirectoryName(full),Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase))throw new Exception("Onveilig RGB-opruimpad.");
LocalVpn.CheckRemovalTree(full,full);if(Directory.Exists(full))Directory.Delete(full,true);
}
}
