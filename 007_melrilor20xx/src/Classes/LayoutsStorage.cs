/*
 * Keeps a list of named layout records, each with a description and camera URIs, stored as one
 * JSON array in a file whose path comes from configuration, with a local default. The constructor
 * loads the file. Edits stay in memory until Flush overwrites the whole file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ConfigLib;
using LoggerLib;
using Newtonsoft.Json;

namespace melrilor20xx.Classes
{
  public class LayoutDescription
  {
    public string Name;
    public string Description;
    public string[] CameraUris;
  }

  public class LayoutsStorage
  {
    public static string LayoutsStorageFileName =
        ConfigCorewrap._CfgGet("LayoutsStorageFile", "./layouts_storage.json");

    public List<LayoutDescription> LayoutDescriptions = new List<LayoutDescription>();

    public LayoutsStorage() => LoadDescriptions();

    private void LoadDescriptions()
    {
      try
      {
        if (!File.Exists(LayoutsStorageFileName))
        {
          return;
        }
        // A missing file is skipped. Unreadable JSON, or a null result that makes ToList throw, is
        // only logged, so the list stays empty.
        LayoutDescriptions = JsonConvert
          .DeserializeObject<LayoutDescription[]>(File.ReadAllText(LayoutsStorageFileName))
          .ToList();
      }
      catch (System.Exception e)
      {
        LoggerCorewrap._LogDebug("Unable to load layout descriptions: {0}", e.Message);
      }
    }

    public void Flush()
    {
      var s = JsonConvert.SerializeObject(LayoutDescriptions);
      File.WriteAllText(LayoutsStorageFileName, s);
    }

    public void RemoveByName(string name)
    {
      // Only the first record with a matching name is removed; an unknown name changes nothing.
      var f = LayoutDescriptions.FirstOrDefault(item => item.Name == name);
      if (f != null)
        LayoutDescriptions.Remove(f);
    }
  }
}
