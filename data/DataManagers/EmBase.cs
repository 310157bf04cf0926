/*
 * Gives the application one way to reach records, whatever the store. EmBase passes each call to a
 * data manager, picked from the DataManager setting unless one is passed in, and builds lookup by
 * ID on top of Select. EmFormValidations and EmUserMessages fix the type pair for each record
 * kind.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using FenviTec.Publisher.Data.DataEntities;
using FenviTec.Publisher.Data.DataInterfaces;
using FenviTec.Publisher.Data.Interfaces;

namespace FenviTec.Publisher.Data.DataManagers
{
   public interface IEmBase<TParent, TChild>
      where TParent : IDataEntities<TChild>
      where TChild : IDataEntity
   {
      TParent SelectChildrenByFilterExpressions(List<Argument> filterExpressions);
      TChild SelectChildById(int id);
      int DeleteChild(int id);
      int Insert(TChild child);
   }

   /// <summary>
   /// Entity manager: the entity code over whichever data manager holds the records.
   /// </summary>
   public class EmBase<TParent, TChild> : IEmBase<TParent, TChild>
      where TParent : IDataEntities<TChild>
      where TChild : IDataEntity
   {
      private readonly IDataManager<TParent, TChild> _dm;

      /// <summary>
      /// Uses the data manager that the "DataManager" setting names: SQL Server for "DmDbSql",
      /// the XML store otherwise.
      /// </summary>
      public EmBase()
         : this(ConfigurationManager.AppSettings["DataManager"] == "DmDbSql"
            ? (IDataManager<TParent, TChild>)new DmDbSql<TParent, TChild>()
            : new DmXmlXPath<TParent, TChild>())
      {
      }

      /// <summary>
      /// Takes the data manager directly, so the caller can choose the store.
      /// </summary>
      public EmBase(IDataManager<TParent, TChild> dm)
      {
         _dm = dm;
      }

      public TParent SelectChildrenByFilterExpressions(List<Argument> filterExpressions)
      {
         return _dm.Select(filterExpressions);
      }

      public TChild SelectChildById(int id)
      {
         // This one argument serves either store: ParamName and Value feed the SQL parameter,
         // while Expression, ExpressionOperator and Value form the XPath test.
         var parent = _dm.Select(new List<Argument>
            { new Argument { ArgumentOperator = "AND", Expression = "ID", ExpressionOperator = "=", ParamName = "@ID", Value = id } });
         // Gives null when the select failed, gave no items or matched nothing; if IDs repeat, the
         // first record is taken.
         return Equals(parent, default(TParent)) || parent.Items == null ? default(TChild) : parent.Items.FirstOrDefault();
      }

      public int DeleteChild(int id)
      {
         return _dm.Delete(id);
      }

      public int Insert(TChild child)
      {
         return _dm.Insert(child);
      }
   }

   public class EmFormValidations : EmBase<FormValidations, FormValidationsFormValidation>
   {
   }

   public class EmUserMessages : EmBase<UserMessages, UserMessagesUserMessage>
   {
   }
}
