namespace OBLELIX.ViewModels
{
  /// <summary>
  /// One row of the tag naming list: the item type key, its display name and the prefix used for
  /// new tags (starting from the type's default prefix).
  /// </summary>
  public sealed class TagPrefixOption
  {
    public TagPrefixOption(string key, string displayName, string prefix)
    {
      Key = key;
      DisplayName = displayName;
      Prefix = prefix;
    }

    public string Key { get; }
    public string DisplayName { get; }
    public string Prefix { get; set; }
  }
}
