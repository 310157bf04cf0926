/*
 * Copies the children of a source parent entity into a destination store through two EmBase
 * wrappers. The parent is read with a null filter; each child whose ID already exists at the
 * destination is deleted there first, then inserted, and the insert results are summed into the
 * return value. Message text accumulates across calls on the same instance.
 */
using System.Text;
using FenviTec.Publisher.Data.DataInterfaces;
using FenviTec.Publisher.Data.DataManagers;
using FenviTec.Publisher.Data.Interfaces;
using FenviTec.Publisher.Setup.Interfaces;

namespace FenviTec.Publisher.Setup.DataInterfaces
{
   public class Import<TParent, TChild> : IImport
      where TParent : IDataEntities<TChild>
      where TChild : IDataEntity
   {
      private readonly StringBuilder _message;

      public Import()
      {
         _message = new StringBuilder();
      }

      public int ImportEntity()
      {
         return ImportEntity(new DmXmlXPath<TParent, TChild>(), new DmDbSql<TParent, TChild>());
      }

      public int ImportEntity(IDataManager<TParent, TChild> sourceDm, IDataManager<TParent, TChild> destDm)
      {
         var ret = 0;
         IEmBase<TParent, TChild> sourceEm = new EmBase<TParent, TChild>(sourceDm);
         IEmBase<TParent, TChild> destEm = new EmBase<TParent, TChild>(destDm);

         var p = sourceEm.SelectChildrenByFilterExpressions(null);
         if (!Equals(p, default(TParent)) && p.Items != null)
         {
            foreach (var c in p.Items)
            {
               if (!Equals(destEm.SelectChildById(c.ID), default(TChild)))
               {
                  destEm.DeleteChild(c.ID);
               }
               ret += destEm.Insert(c);
               // Formatted with the running total, so three inserts returning 1 each append the
               // counts 1, 2 and 3 in turn.
               _message.AppendFormat("Imported {0} records into {1}.", ret, sourceDm.DataStoreName);
            }
         }
         else
         {
            _message.AppendFormat("No records found for {0} in {1}.", typeof(TParent), sourceDm.DataStoreName);
         }
         return ret;
      }

      public string Message
      {
         get { return _message.ToString(); }
      }

   }
}
