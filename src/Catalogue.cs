using System.IO;
using System.Xml.Linq;

namespace XStream {
 public class Catalogue {
  public string Xml;

  public Catalogue(string aMediaFolder) {
   XElement catalogue = new XElement("catalogue");
   foreach (string filename in Directory.GetFiles(Path.GetFullPath(aMediaFolder), "*", SearchOption.AllDirectories)) {
    catalogue.Add(new XElement("file", filename));
   }
   Xml = catalogue.ToString(SaveOptions.DisableFormatting);
  }
 }
}
