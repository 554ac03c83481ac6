using System;

namespace ConfigLib
{
  /// <summary>
  /// Vyvolávaná chyba z Config
  /// </summary>

  public class ConfigException : Exception
  {
    /// <summary>
    /// Raised when a key without a default is read or a path cannot be set.
    /// </summary>
    public ConfigException()
    {
    }

    public ConfigException(string message) : base(message)
    {
    }
  }
}
