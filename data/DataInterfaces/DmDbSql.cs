/*
 * Maps one parent's records onto the rows of its SQL Server table, using DmDbBase for connections
 * and parameters. The table name and field list are fixed once for each closed generic type.
 * Select turns each row back into a new child by column name, Insert writes every field including
 * ID, and Delete removes rows by primary key.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using FenviTec.Publisher.Data.Interfaces;

namespace FenviTec.Publisher.Data.DataInterfaces
{
   /// <summary>
   /// The SQL Server data manager: the records of a parent are the rows of its entity's table.
   /// </summary>
   public class DmDbSql<TParent, TChild> : DmDbBase, IDataManager<TParent, TChild>
      where TParent : IDataEntities<TChild>
      where TChild : IDataEntity
   {
      /// <summary>
      /// For FormValidations the child name is FormValidation, which gives tblFormValidation.
      /// </summary>
      private static readonly string TableName = GetEntityDataStoreName(typeof(TParent).Name, null);
      /// <summary>
      /// Properties whose names end in Specified are never read or written.
      /// </summary>
      private static readonly List<PropertyInfo> Fields =
         typeof(TChild).GetProperties().Where(p => !p.Name.EndsWith("Specified")).ToList();

      public TParent Select(List<Argument> filterExpressions)
      {
         filterExpressions = filterExpressions ?? new List<Argument>();
         var sql = string.Format("SELECT * FROM {0}", TableName);
         // Each argument is joined by its own operator, e.g. SELECT * FROM tblUserMessage WHERE ID
         // = @ID.
         if (filterExpressions.Count > 0)
            sql += " WHERE " + GetSqlParamArgs(filterExpressions, null, true);
         var items = new List<TChild>();
         // Disposing the reader also closes the connection, because ExecuteReaderCmd opens it with
         // CloseConnection.
         using (var rdr = ExecuteReaderCmd(sql, GetSqlParams(filterExpressions)))
         {
            // A failed query gives a null parent, not an empty one; the error is in Message.
            if (rdr == null)
               return default(TParent);
            // A field that the table lacks stays empty, as in the XML store.
            var columns = Enumerable.Range(0, rdr.FieldCount).Select(rdr.GetName).ToList();
            while (rdr.Read())
            {
               var item = Activator.CreateInstance<TChild>();
               foreach (var field in Fields)
               {
                  if (columns.Contains(field.Name) && rdr[field.Name] != DBNull.Value)
                     field.SetValue(item, rdr[field.Name], null);
               }
               items.Add(item);
            }
         }
         var parent = Activator.CreateInstance<TParent>();
         parent.Items = items.ToArray();
         return parent;
      }

      /// <summary>
      /// Inserts the record with its own ID.
      /// </summary>
      public int Insert(TChild child)
      {
         // IDENTITY_INSERT is on only for this insert, so the record keeps its own ID in the
         // identity column.
         var sql = string.Format("SET IDENTITY_INSERT {0} ON; INSERT INTO {0} ({1}) VALUES ({2}); SET IDENTITY_INSERT {0} OFF;",
                                 TableName, string.Join(", ", Fields.Select(f => "[" + f.Name + "]")),
                                 string.Join(", ", Fields.Select(f => "@" + f.Name)));
         return ExecuteNonQueryCmd(sql, Fields.Select(f => new SqlParameter("@" + f.Name, f.GetValue(child, null) ?? DBNull.Value)).ToArray());
      }

      public int Delete(int id)
      {
         var pk = GetEntityDataStorePkName(typeof(TParent).Name, null);
         return ExecuteNonQueryCmd(string.Format("DELETE FROM {0} WHERE {1} = @{1}", TableName, pk), new SqlParameter("@" + pk, id));
      }
   }
}
