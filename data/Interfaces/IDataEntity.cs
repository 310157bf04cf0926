using System.Collections.Generic;
using FenviTec.Publisher.Data.DataInterfaces;

namespace FenviTec.Publisher.Data.Interfaces
{
   /// <summary>
   /// A record (child) with its key.
   /// </summary>
   public interface IDataEntity
   {
      int ID { get; set; }
   }

   /// <summary>
   /// A parent holding its records.
   /// </summary>
   public interface IDataEntities<TChild>
   {
      TChild[] Items { get; set; }
   }

   /// <summary>
   /// Reads and writes the records of one parent in a data store.
   /// </summary>
   public interface IDataManager<TParent, TChild>
      where TParent : IDataEntities<TChild>
      where TChild : IDataEntity
   {
      string DataStoreName { get; }

      /// <summary>
      /// Gets the parent with the records that match all or any of the arguments, as each
      /// argument's operator says; a null or empty list selects every record.
      /// </summary>
      TParent Select(List<Argument> filterExpressions);

      int Insert(TChild child);

      int Delete(int id);
   }
}
