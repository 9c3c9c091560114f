using System.Collections.Generic;

namespace ValheimResourceInventoryMod
{
  /// <summary>
  /// Saved form of the store. New data gets Version 2.
  /// </summary>
  [System.Serializable]
  public class ResourceInventoryData
  {
    public List<CustomInventorySlot> Slots = new List<CustomInventorySlot>();
    public int Version = 2;
  }
}
