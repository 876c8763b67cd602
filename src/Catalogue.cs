/*
 * Lists, once at construction, the full path of every file under a folder and its subfolders as
 * unformatted XML.
 */
using System.IO;
using System.Xml.Linq;

namespace XStream {
 public class Catalogue {
  public string Xml;
  public string Folder;

  public Catalogue(string aMediaFolder) {
   Folder = Path.GetFullPath(aMediaFolder + Path.DirectorySeparatorChar);
   XElement catalogue = new XElement("catalogue");
   foreach (string filename in Directory.GetFiles(Folder, "*", SearchOption.AllDirectories)) {
    catalogue.Add(new XElement("file", filename));
   }
   Xml = catalogue.ToString(SaveOptions.DisableFormatting);
  }
 }
}
