using System.Collections.Generic;
using Gardalia.Interfaces;


namespace Gardalia.Synchronisation.Extensions
{
  public static class SyncObjectExtensions
  {
    public static List<IDataTransferObject> ToDataTransferObjectList (this SyncObject[] objects)
    {
      // An empty input returns a new empty list without allocating capacity; a null array throws
      // on Length.
      if (objects.Length == 0)
        return new List<IDataTransferObject>();

      var list = new List<IDataTransferObject>(objects.Length);
      foreach (var item in objects) {
        // Spec: Casting a SyncObject to an IDataTransferObject only works if the SyncObject implements it.
        var item2 = item as IDataTransferObject;
        if (item2 != null)
          list.Add(item2);
      }
      // Capacity was sized for every input item, so skipped items leave unused slots; trimming
      // releases them when many were dropped.
      list.TrimExcess();
      return list;
    }
  }
}
