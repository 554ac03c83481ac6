namespace ConfigLib
{
  /// <summary>
  /// Callback pro čtení hodnoty z konfigurace
  /// </summary>
  internal delegate object DlgGetconfig(string pathname, object defValue);

  /// <summary>
  /// Callback pro zápis hodnoty do konfigurace
  /// </summary>
  internal delegate void DlgSetconfig(string pathname, object value);
}
