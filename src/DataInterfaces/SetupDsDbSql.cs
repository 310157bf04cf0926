/*
 * Creates and inspects SQL Server databases, tables and columns by building T-SQL text and running
 * it through the DmDbBase helpers. Create and delete methods compare the ExecuteNonQueryCmd result
 * with zero. Table names come from GetEntityDataStoreName. The listing method strips a "tbl"
 * prefix and splits each name into parent and child through AppUtils. The field method reads
 * column types from a one-row SELECT. The listing and the connection test write errors to
 * MessageSb instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using FenviTec.Publisher.Common.App;
using FenviTec.Publisher.Data.Interfaces;
using FenviTec.Publisher.Data.DataInterfaces;
using FenviTec.Publisher.Setup.Interfaces;

namespace FenviTec.Publisher.Setup.DataInterfaces
{
   public class SetupDsDbSql : DmDbBase, IDataStoreBase
   {
      /// <summary>
      /// Creates the data store.
      /// </summary>
      /// <param name="dataStoreName">Name of the data store.</param>
      public bool CreateDataStore(string dataStoreName)
      {
         // Doubling ']' keeps the name inside the bracketed identifier, so "a]b" becomes [a]]b]; a
         // null name is treated as an empty string.
         var sql = string.Format("CREATE DATABASE [{0}]", (dataStoreName ?? string.Empty).Replace("]", "]]"));
         var result = ExecuteNonQueryCmd(sql);
         return result != 0;
      }

      /// <summary>
      /// Creates the entity in data store.
      /// </summary>
      /// <param name="entityName">The entity name.</param>
      public bool CreateEntityInDataStore(string entityName)
      {
         // Builds a table that holds only an int identity key, starting at 1 and stepping by 1,
         // with a clustered primary key named PK_ plus the table name; CreateFieldInDataStore adds
         // the other columns later.
         var sql = string.Format(@"
      CREATE TABLE [dbo].[{0}]
      (
      [{1}] [int] IDENTITY(1,1) NOT NULL,
      CONSTRAINT [PK_{0}] PRIMARY KEY CLUSTERED
      (
      [{1}] ASC
      )WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF,
      ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]
      ) ON [PRIMARY];", GetEntityDataStoreName(null, entityName), GetEntityDataStorePkName(null, entityName));
         var result = ExecuteNonQueryCmd(sql);
         return result != 0;
      }

      public bool CreateFieldInDataStore(string entityName, string fieldName, Type dataType)
      {
         var sqlDbType = GetDbType(dataType);
         var type = new StringBuilder(sqlDbType.ToString());
         var defaultLength = GetDbTypeDefaultLength(sqlDbType);
         var defaultPrecision = GetDbTypeDefaultPrecision(sqlDbType);
         // With a nonzero default precision, the length is raised to at least the precision and
         // both are written, so length 10 and precision 18 give Decimal-style text (18,18).
         // Otherwise a nonzero length alone gives (n), and zero for both leaves the bare type
         // name.
         if (defaultPrecision != 0)
         {
            if (defaultLength < defaultPrecision)
            {
               defaultLength = defaultPrecision;
            }
            type.AppendFormat("({0},{1})", defaultLength, defaultPrecision);
         }
         else if (defaultLength != 0)
         {
            type.AppendFormat("({0})", defaultLength);
         }
         // A null default leaves out the DEFAULT clause; the trailing NULL makes the column
         // nullable in both cases.
         var defaultVal = GetDbTypeDefaultValue(sqlDbType);
         var defaultValue = string.Empty;
         if (defaultVal != null)
         {
            defaultValue = string.Format("DEFAULT({0})", defaultVal);
         }
         // The table name follows dbo. without brackets, while the field name is bracketed with
         // ']' doubled.
         var sql = string.Format("ALTER TABLE dbo.{0} ADD [{1}] {2} {3} {4}",
                                   GetEntityDataStoreName(null, entityName), (fieldName ?? string.Empty).Replace("]", "]]"), type, defaultValue, "NULL");
         var result = ExecuteNonQueryCmd(sql);
         return result != 0;
      }

      public bool DeleteEntityFromDataStore(string entityName)
      {
         var sb = new StringBuilder();
         // The sys.objects check for a user table (type U) makes the DROP a no-op when the table
         // does not exist.
         sb.AppendFormat(@"IF  EXISTS (
SELECT * FROM sys.objects 
WHERE object_id = OBJECT_ID(N'[dbo].[{0}]') AND type in (N'U'))
    DROP TABLE [dbo].[{0}]", GetEntityDataStoreName(null, entityName));
         var result = ExecuteNonQueryCmd(sb.ToString());
         return result != 0;
      }

      /// <summary>
      /// Gets the data store entity list.
      /// </summary>
      /// <param name="entities">The required entities (If empty full list is returned).</param>
      public SortedList GetDataStoreEntityList(List<string> entities)
      {
         var ret = new SortedList();
         var cmd = new StringBuilder();
         cmd.AppendFormat("SELECT [{0}] FROM sys.objects WHERE type in (N'U')", "name");
         var args = new List<Argument>();
         // A null or empty list returns every user table.
         if (entities != null && entities.Count > 0)
         {
            // Each requested entity becomes an OR-joined name = @param argument whose parameter
            // name and value are both the mapped table name.
            foreach (var arg in from entity in entities
                                let arg = new Argument
                                             {
                                                ArgumentOperator = "OR",
                                                Expression = "name",
                                                ExpressionOperator = "=",
                                                ParamName = "@" + GetEntityDataStoreName(null, entity),
                                                Value = GetEntityDataStoreName(null, entity)
                                             } select arg)
            {
               args.Add(arg);
            }
            // Applied before rendering, so the SQL text and the parameters built later from args
            // come from the same renamed list.
            args = RenameDuplicatParams(args);
            // The parentheses group the OR terms, giving type U AND (name = ... OR name = ...).
            cmd.AppendFormat(" AND ({0})", GetSqlParamArgs(args, null, true));
         }

         var rdr = ExecuteReaderCmd(cmd.ToString(), GetSqlParams(args));
         // A null reader returns the empty list without adding anything to MessageSb.
         if (rdr == null)
         {
            return ret;
         }
         try
         {
            while (rdr.Read())
            {
               if (rdr["name"] != null)
               {
                  // Only the literal prefix "tbl" is removed, so "tblbook" becomes "book".
                  var itemName = rdr["name"].ToString();
                  if (itemName.StartsWith("tbl"))
                     itemName = itemName.Substring("tbl".Length);
                  var parentName = AppUtils.GetParentName(itemName);
                  var childName = AppUtils.GetChildObjectName(null, itemName);

                  // A repeated parent name makes SortedList.Add throw; the catch records the
                  // message and stops reading, so the list keeps only the entries read so far.
                  if (!string.IsNullOrEmpty(parentName) && !string.IsNullOrEmpty(itemName))
                  {
                     ret.Add(parentName, childName);
                  }
               }
            }
         }
         catch (Exception ex)
         {
            MessageSb.Append(ex.Message);
         }
         finally
         {

            // Runs in finally, so the reader is released whether reading finished or failed.
            rdr.Close();
            rdr.Dispose();
         }
         return ret;
      }

      /// <summary>
      /// Gets the data store entity fields.
      /// </summary>
      public SortedList<string, Type> GetDataStoreEntityFields(string entity)
      {
         var ret = new SortedList<string, Type>();
         var ds = new DataSet();
         // TOP(1) limits the rows fetched, since only the column schema is used; AddWithKey also
         // loads key information with the column types.
         var select = string.Format("SELECT TOP(1) * FROM {0}", GetEntityDataStoreName(null, entity));
         // The connection is opened by hand because ChangeDataStore runs against it before the
         // adapter fills; it is closed even if Fill throws.
         DbConn.Open();
         ChangeDataStore();
         var adapter = new SqlDataAdapter(select, DbConn)
         {
            MissingSchemaAction = MissingSchemaAction.AddWithKey
         };
         try
         {
            adapter.Fill(ds);
         }
         finally
         {
            DbConn.Close();
         }
         // The result is keyed by column name, so SortedList reorders the columns alphabetically
         // instead of keeping table order.
         foreach (DataColumn dc in ds.Tables[0].Columns)
         {
            ret.Add(dc.ColumnName, dc.DataType);
         }
         return ret;
      }

      /// <summary>
      /// Tests the connection.
      /// </summary>
      /// <returns>True if connection was successfull</returns>
      public bool TestConnection()
      {
         var ret = false;
         try
         {
            DbConn.Open();
            // Success is judged by the state right after Open; the finally closes the connection
            // whether or not it opened.
            ret = DbConn.State == ConnectionState.Open;
         }
         catch (Exception ex)
         {
            MessageSb.AppendFormat("Connection Error: {0}", ex.Message);
         }
         finally
         {
            DbConn.Close();
         }
         return ret;
      }
   }
}
