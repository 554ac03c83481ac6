using System.Threading;

// ReSharper disable InconsistentNaming

namespace ConfigLib
{
  /// <summary>
  /// Kontejner pro konfiguraci
  /// </summary>
  internal class ConfigBasewrap : System.IDisposable
  {
    /// <summary>
    /// The configuration is held statically, apart from the instance, so Flush and Dispose always
    /// act on the most recently built one.
    /// </summary>
    private static ConfigCore _config;
    private static ConfigBasewrap _instance;
    private static readonly object Lock;

    // delegáti pro callback funkce
    private DlgGetconfig _getConfig;
    private DlgSetconfig _setConfig;
    static ConfigBasewrap()
    {
      Lock = new object();
    }

    /// <summary>
    /// privátní konstruktor předpokládá použití "singleton" designu
    /// </summary>
    private ConfigBasewrap()
    {
      _getConfig = null;
      _setConfig = null;
    }

    /// <summary>
    /// Dispose jako ukončení práce s konfigurací
    /// </summary>
    public void Dispose()
    {
      // Disposing flushes the user file; the next Instance() call then builds a fresh
      // configuration from the files.
      lock (Lock)
      {
        _config.Dispose();
        _config = null;
        _instance = null;
      }
    }

    /// <summary>
    /// Flush jako zapsání dat, ale objekt zůstane otevřený
    /// </summary>
    public void Flush()
    {
      lock (Lock)
      {
        _config.Flush();
      }
    }

    /// <summary>
    /// Public konstruktor který řídí instanciaci objektu
    /// </summary>
    /// <param name="configFileOverride"></param>
    /// <returns></returns>
    public static ConfigBasewrap Instance(string configFileOverride = "")
    {
      // Double-checked: a non-empty override always rebuilds, even when an instance exists, while
      // an empty one reuses the current instance.
      if (_instance == null || configFileOverride != "")
      {
        lock (Lock)
        {
          if (_instance == null || configFileOverride != "")
          {
            // a configuration replaced by an override first writes what was set in it
            _config?.Dispose();
            var instance = new ConfigBasewrap();
            var config = new ConfigCore(configFileOverride);
            instance.SetDelegates(config.GetConfig, config.SetConfig);
            // The delegates must be visible before _instance is published, because other threads
            // read _instance outside the lock.
            Thread.MemoryBarrier();

            _instance = instance;
            _config = config;
          }
        }
      }
      return _instance;
    }

    /// <summary>
    /// Nastaví callback funkci pro config
    /// </summary>
    /// <param name="getConfig"></param>
    /// <param name="setConfig"></param>
    public void SetDelegates(DlgGetconfig getConfig, DlgSetconfig setConfig)
    {
      _getConfig = getConfig;
      _setConfig = setConfig;
    }

    /// <summary>
    /// Jako metoda pro vložení hodnoty do konfigurace ("setter") - s kontrolou nastavení callback funkcí
    /// </summary>
    /// <param name="pathname"></param>
    /// <param name="setValue"></param>
    public void Set(string pathname, object setValue)
    {
      // A write is silently dropped when the delegates are unset or the path is null.
      if (_getConfig == null || _setConfig == null || pathname == null)
      {
        return;
      }
      _setConfig(pathname, setValue);

    }

    /// <summary>
    /// Jako metoda pro čtení z konfigurace ("getter") - bez kontroly nastavení callback funkcí
    /// </summary>
    /// <param name="pathname"></param>
    /// <param name="defValue"></param>
    /// <returns></returns>
    public string Get(string pathname, object defValue = null)
    {
      // A JSON section comes back as its JSON text.
      return _getConfig(pathname, defValue).ToString();
    }

    /// <summary>
    /// Jako metoda pro čtení objektu z konfigurace ("getterObject"), bez kontroly nastavení callback funkcí
    /// </summary>
    /// <param name="pathname"></param>
    /// <param name="defValue"></param>
    /// <returns></returns>
    public object GetObject(string pathname, object defValue = null)
    {
      return _getConfig(pathname, defValue);
    }
  }
}
