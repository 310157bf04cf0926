using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FenviTec.Publisher.Data.DataManagers;
using FenviTec.Publisher.Data.Interfaces;

namespace FenviTec.Publisher.Data
{
   /// <summary>
   /// Checks that the records an application needs are there and complete.
   /// </summary>
   public class DataCheck<TParent, TChild>
      where TParent : IDataEntities<TChild>
      where TChild : IDataEntity
   {
      private readonly IEmBase<TParent, TChild> _em;

      public DataCheck(IEmBase<TParent, TChild> em)
      {
         _em = em;
      }

      /// <summary>
      /// Gets an entry for each member of the keys enum whose record (the member's value is its
      /// ID) is missing or has one of the columns empty, keyed as "KeysType.Member".
      /// </summary>
      public SortedList GetIncompleteRecordsByKey(Type keysType, List<string> columns)
      {
         var ret = new SortedList();
         foreach (var key in Enum.GetValues(keysType))
         {
            var name = string.Format("{0}.{1}", keysType.Name, key);
            var record = _em.SelectChildById((int)key);
            if (Equals(record, default(TChild)))
            {
               ret.Add(name, "Is missing");
               continue;
            }
            var empty = columns.Where(c => string.IsNullOrEmpty(Convert.ToString(typeof(TChild).GetProperty(c).GetValue(record, null)))).ToList();
            if (empty.Count > 0)
               ret.Add(name, string.Format("Is null: {0}", string.Join(", ", empty)));
         }
         return ret;
      }
   }
}
