using System.Collections.Generic;

namespace ValheimResourceInventoryMod
{
  /// <summary>
  /// Saved form of the store. Every save sets Version 2; no initializer here, so an old-format
  /// map (no "Version") reads as 0 and is converted on load.
  /// </summary>
  [System.Serializable]
  public class ResourceInventoryData
  {
    public List<CustomInventorySlot> Slots = new List<CustomInventorySlot>();
    public int Version;
  }
}
