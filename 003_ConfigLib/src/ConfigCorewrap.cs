using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;


namespace ConfigLib
{
  /// <summary>
  /// Statický objekt pro ukládání konfigurace do aktuálně spuštěného objektu
  /// </summary>
  public static class ConfigCorewrap
  {
    private const string JsonDelimiter = "/";

    /// <summary>
    /// Vytvoří instanci pro uložení konfigurace
    /// </summary>
    public static void Instance(string configFileOverride)
    {
      // An empty override returns the current configuration, or the default one if none exists
      // yet.
      ConfigBasewrap.Instance(configFileOverride);
    }

    /// <summary>
    /// Zavře objekt a zapíše konfiguraci do objektu
    /// </summary>
    public static void Dispose()
    {
      // With no configuration open, this builds one from the files and immediately writes the user
      // file.
      ConfigBasewrap.Instance().Dispose();
    }

    /// <summary>
    /// Zapíše konfiguraci do objektu bez ukončení práce s objektem
    /// </summary>
    public static void Flush()
    {
      ConfigBasewrap.Instance().Flush();
    }

    /// <summary>
    /// pomocná metoda pro zjištění názvu programu a třídy, ze které je metoda volána
    /// </summary>
    /// <returns></returns>
    private static string GetMethodTypeName()
    {
      // Frame 0 is this method and frame 1 the _Cfg* method, so frame 2 is the caller. The result
      // is, for example, "MyApp/MainForm".
      MethodBase mb = new StackTrace().GetFrame(2).GetMethod();
      return Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.ModuleName)+JsonDelimiter + (((mb.DeclaringType != null)) ? mb.DeclaringType.Name : "Global");
    }

    // ReSharper disable once InconsistentNaming
    public static void _CfgSet(this string pathname, object setValue)
    {
      string fullPath = pathname;
      // A leading "/" makes the path absolute; otherwise it is placed under the caller's program
      // and class.
      if (!pathname.StartsWith(JsonDelimiter))
      {
        fullPath = GetMethodTypeName() + JsonDelimiter + pathname;
      }

      ConfigBasewrap.Instance().Set(fullPath, setValue);
    }

    // ReSharper disable once InconsistentNaming
    public static string _CfgGet(this string pathname, object defValue = null)
    {
      string fullPath = pathname;
      if (!pathname.StartsWith(JsonDelimiter))
      {
        fullPath = GetMethodTypeName() + JsonDelimiter + pathname;
      }

      return ConfigBasewrap.Instance().Get(fullPath, defValue);
    }

    // ReSharper disable once InconsistentNaming
    public static int _CfgGetInt(this string pathname, object defValue = null)
    {
      string fullPath = pathname;
      if (!pathname.StartsWith(JsonDelimiter))
      {
        fullPath = GetMethodTypeName() + JsonDelimiter + pathname;
      }

      // The stored value must be integer text in invariant culture, or int.Parse throws.
      return int.Parse(ConfigBasewrap.Instance().Get(fullPath, defValue), CultureInfo.InvariantCulture);
    }

    // ReSharper disable once InconsistentNaming
    public static object _CfgGetObject(this string pathname, object defValue = null)
    {
      string fullPath = pathname;
      if (!pathname.StartsWith(JsonDelimiter))
      {
        fullPath = GetMethodTypeName() + JsonDelimiter + pathname;
      }

      return ConfigBasewrap.Instance().GetObject(fullPath, defValue);
    }
  }
}
