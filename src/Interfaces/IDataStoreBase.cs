using System;
using System.Collections;
using System.Collections.Generic;

namespace FenviTec.Publisher.Setup.Interfaces
{
   /// <summary>
   /// A data store that the setup inspects and builds: a folder of XML files or a database.
   /// </summary>
   public interface IDataStoreBase
   {
      /// <summary>
      /// Gets the parents in the data store, keyed to their child object names, filtered by
      /// entity names.
      /// </summary>
      SortedList GetDataStoreEntityList(List<string> entities);
      bool CreateDataStore(string dataStoreName);
      bool CreateEntityInDataStore(string entityName);
      bool CreateFieldInDataStore(string entityName, string fieldName, Type dataType);
      bool DeleteEntityFromDataStore(string entityName);
      SortedList<string, Type> GetDataStoreEntityFields(string entity);
      string Message { get; }
   }
}
