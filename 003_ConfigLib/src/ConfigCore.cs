using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Netlib2;
using Newtonsoft.Json.Linq;

namespace ConfigLib
{
  /// <summary>
  /// Konfigurace je načítána z JSON souborů
  /// </summary>
  internal class ConfigCore : IDisposable
  {
    private readonly string _cfgFile;
    /// <summary>
    /// The user file exists but could not be read: Flush leaves it as it is.
    /// </summary>
    private readonly bool _isCfgFileKept;
    private readonly JObject _jsonConfig;
    private readonly JObject _jsonDefaultConfig;
    private readonly object _lock = new object();
    /// <summary>
    /// Konstruktor
    /// </summary>
    public ConfigCore(string configFileOverride = "")
    {
      lock (_lock)
      {
        // zjistí název aktuálního zprogramu
        string appname = Process.GetCurrentProcess().ProcessName.Replace(".vshost","") + ".json";

        // název souboru s defaulty se skládá z "odkud je spuštěn" + "název exe souboru" pokud není uvedeno "configFileOverride"

        string currentDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName)+"/";

        _cfgFile = "";
        if (configFileOverride != "")
          {
            appname = configFileOverride;
            // An override whose second character is a colon (for example "C:\cfg\a.json") is used
            // as is; any other is taken relative to the executable folder.
            if (configFileOverride[1]!=':')
            {
                _cfgFile = currentDir;
            }
        }
        else
        {
            _cfgFile = currentDir;
        }

        _cfgFile = _cfgFile + appname;

        // načte defaulty z JSON souboru
        string defFileName = _cfgFile + ".def";
        NetlibLogwrapper.Log("Opening default configuration file: {0}", defFileName);
        try
        {
          _jsonDefaultConfig = JObject.Parse(File.ReadAllText(defFileName));
        }
        catch (Exception)
        {
          // Missing or unparsable defaults leave an empty set, so every read falls back to the
          // user file or the caller's default.
          _jsonDefaultConfig = new JObject();
        }

        // načte uživatelský nastavení z JSON souboru
        NetlibLogwrapper.Log("Opening user configuration file: {0}", _cfgFile);
        try
        {
          _jsonConfig = JObject.Parse(File.ReadAllText(_cfgFile));
        }
        catch (Exception e)
        {
          _jsonConfig = new JObject();
          // A user file that is missing is created on the first Flush; one that exists but failed
          // to parse is never overwritten.
          _isCfgFileKept = File.Exists(_cfgFile);
          if (_isCfgFileKept)
          {
            NetlibLogwrapper.Log("Unable to read user configuration file, it is kept and not written: {0}", e.Message);
          }
        }
      }
    }

    /// <summary>
    /// Cleanup - zapsání konfigurace před uzavřením objektu
    /// </summary>
    public void Dispose()
    {
      Flush();
    }


    /// <summary>
    /// Public metoda pro zápis do souboru
    /// (volaná z configBase)
    /// </summary>
    public void Flush()
    {
      lock (_lock)
      {
        if (_isCfgFileKept)
        {
          return;
        }
        // Only the user object is written; defaults never reach the user file.
        string strJson = _jsonConfig.ToString();
        File.WriteAllText(_cfgFile, strJson);
      }
    }

    /// <summary>
    /// Reindents JSON text with four spaces per level and CRLF line ends, and leaves a blank line
    /// after each top-level comma. A run of line breaks collapses into one.
    /// </summary>
    public static string FormatJson(string s)
    {
      string outS = "";
      bool inQuote = false;
      bool ignore = false;
      int indentAmount = 0;
      foreach (char ch in s)
      {
        if ((ch == '\n') || (ch == '\r'))
        {
          if (!ignore)
          {
            outS += "\r\n" + new string(' ', 4 * indentAmount);
            ignore = true;
          }
        }
        else
        {
          ignore = false;
          if (ch == '\"')
          {
            inQuote = !inQuote;
          }
          if (!inQuote)
          {
            if (ch == ',')
            {
              outS += ",\r\n" + (indentAmount == 1 ? "\r\n" : "") + new string(' ', 4 * indentAmount);
              continue;
            }
            if ((ch == '{') || (ch == '['))
            {
              outS += "\r\n" + new string(' ', 4 * indentAmount);
              indentAmount++;
              outS += ch + "\r\n" + new string(' ', 4 * indentAmount);
              continue;
            }
            if ((ch == '}') || (ch == ']'))
            {
              indentAmount--;
              outS += "\r\n" + new string(' ', 4 * indentAmount) + ch;
              continue;
            }
          }
          outS += ch;
        }
      }
      return outS;
    }

    /// <summary>
    /// Funkce pro získání referenci na JSON objekty - zřetězeně
    /// it splits passed JSON path on individual elements to get last one from the array of keys passed
    /// to get node to change key-value pair
    /// assumes that user defined keys don't have "/" in the name
    /// </summary>
    /// <param name="container">object instance to traverse</param>
    /// <param name="pathname">String to parse</param>
    /// <param name="keyname">variable passed by reference to return last key - should be the key-value pair to change</param>
    /// <param name="createNew">Definuje, je-li nutno vytvořit nový objekt neexistuje-li</param>
    /// <returns>returns object with key to tweak key-value pair</returns>
    private JObject AccessJsonObject(JObject container, string pathname, out string keyname, bool createNew)
    {
      // "/app/Class/key" splits into "", "app", "Class", "key"; empty segments are skipped and the
      // last one is the key. Split always yields at least one element.
      string[] pathAlter = pathname.Split('/');
      JObject retVal = container;
      string lastKey = "";
      if (pathAlter.Length > 0)
      {
        lastKey = pathAlter[pathAlter.Length - 1];
      }

      keyname = lastKey;
      // every segment but the last is walked, also one named like the last key
      foreach (string key in pathAlter.Take(pathAlter.Length - 1))
      {
        if (key == "")
        {
          continue;
        }

        if (retVal.Properties().Any(prop => prop.Name == key) == false)
        {
          if (createNew)
          {
            // Only writes create missing intermediate sections.
            retVal[key] = new JObject();
          }
          else
          {
            return null;
          }
        }
        // a segment that holds a plain value or an array resolves to nothing, as a missing one does
        retVal = retVal[key] as JObject;
        if (retVal == null)
        {
          return null;
        }
      }
      return retVal;
    }

    private JObject AccessJsonObject(string pathname, out string keyname, bool isGetFunction)
    {
      if (_jsonConfig == null || _jsonDefaultConfig == null)
      {
        throw new ConfigException("Undefined configuration class instance");
      }
      if (!isGetFunction)
      {
        // Writes always target the user object, never the defaults.
        return AccessJsonObject(_jsonConfig, pathname, out keyname, true);
      }

      JObject jsonObject = AccessJsonObject(_jsonConfig, pathname, out keyname, false);
      // An out parameter cannot be captured by the lambda, hence the copy.
      string keyNameCopy = keyname;
      if ((jsonObject != null) && (jsonObject.Properties().Any(prop => prop.Name == keyNameCopy)))
      {
        return jsonObject;
      }
      // The defaults are searched only when the user object lacks the exact key, even if its path
      // partly exists.
      return AccessJsonObject(_jsonDefaultConfig, pathname, out keyname, false);
    }

    /// <summary>
    /// Metoda pro čtení hodnoty z JSON objektu
    /// </summary>
    /// <param name="pathname">Cesta k cfg položce včetně dělíčů</param>
    /// <param name="defValue">Defaultní návratová hodnota</param>
    /// <returns>Value of the given section</returns>
    public object GetConfig(string pathname, object defValue)
    {
      lock (_lock)
      {
        // Paths begin with the process name, so ".vshost" is stripped here as it is for the file
        // name.
        pathname = pathname.Replace(".vshost", "");

        string key;
        JObject jsonObject = AccessJsonObject(pathname, out key, true);

        if ((jsonObject != null) && (jsonObject.Properties().Any(prop => prop.Name == key)))
        {
          // The raw JToken is returned; callers convert it.
          return jsonObject[key];
        }

        // A null default marks the key as required.
        if (defValue != null)
        {
          return defValue;
        }

        throw new ConfigException("Undefined configuration key without default value defined: '"+ pathname + "' in configuration file: '"+_cfgFile);
      }
    }

    /// <summary>
    /// Metoda pro nastavení hodnoty do JSON objektu
    /// </summary>
    /// <param name="pathname">Cesta k cfg položce včetně dělíčů</param>
    /// <param name="value"></param>
    public void SetConfig(string pathname, object value)
    {
      lock (_lock)
      {
        pathname = pathname.Replace(".vshost", "");

        string key;
        JObject jsonObject = AccessJsonObject(pathname, out key, false);
        if (jsonObject != null)
        { 
          // remove previous value
          if (jsonObject.Properties().Any(prop => prop.Name == key))
          {
            // JObject.Add throws on a duplicate name, so the old value goes first; the replaced
            // key moves to the end of its section.
            jsonObject.Remove(key);
          }
          jsonObject.Add(new JProperty(key, value));
          return;
        }

        // unable to resolve path in configuration object
        throw new ConfigException("Unable to set configuration key: '" + pathname + "' in configuration file: '" + _cfgFile);
      }
    }
  }
}
