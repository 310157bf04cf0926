using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using FenviTec.Common.System.Reflection;
using FenviTec.Publisher.Common.App;
using FenviTec.Publisher.Data.Interfaces;

namespace FenviTec.Publisher.Data.DataInterfaces
{
   /// <summary>
   /// One condition of a WHERE clause: "Expression ExpressionOperator ParamName", joined to the
   /// one before it by ArgumentOperator.
   /// </summary>
   public class Argument
   {
      public string ArgumentOperator { get; set; }
      public string Expression { get; set; }
      public string ExpressionOperator { get; set; }
      public string ParamName { get; set; }
      public object Value { get; set; }
   }

   /// <summary>
   /// The SQL Server data store: the server of the "DbConnectionString" setting and the
   /// database that the "DataStoreName" setting names; each entity is the table "tbl"+entity.
   /// </summary>
   public class DmDbBase
   {
      public DmDbBase()
      {
         DbConn = new SqlConnection(ConfigurationManager.AppSettings["DbConnectionString"]);
         MessageSb = new StringBuilder();
      }

      public SqlConnection DbConn { get; private set; }

      public StringBuilder MessageSb { get; private set; }

      public string Message
      {
         get { return MessageSb.ToString(); }
      }

      public string DataStoreName
      {
         get { return ConfigurationManager.AppSettings["DataStoreName"]; }
      }

      /// <summary>
      /// Makes the data store the open connection's database; while the database does not exist
      /// yet (error 911), the connection stays on the login's database, as CreateDataStore needs.
      /// </summary>
      public void ChangeDataStore()
      {
         try
         {
            DbConn.ChangeDatabase(DataStoreName);
         }
         catch (SqlException ex) when (ex.Number == 911)
         {
         }
      }

      /// <summary>
      /// Runs a command on the data store; returns the rows affected (-1 for DDL), 0 on failure.
      /// </summary>
      public int ExecuteNonQueryCmd(string sql, params SqlParameter[] sqlParams)
      {
         try
         {
            return OpenCommand(sql, sqlParams).ExecuteNonQuery();
         }
         catch (Exception ex)
         {
            MessageSb.Append(ex.Message);
            return 0;
         }
         finally
         {
            DbConn.Close();
         }
      }

      /// <summary>
      /// Runs a query on the data store; the reader closes the connection. Null on failure.
      /// </summary>
      public SqlDataReader ExecuteReaderCmd(string sql, SqlParameter[] sqlParams)
      {
         try
         {
            return OpenCommand(sql, sqlParams).ExecuteReader(CommandBehavior.CloseConnection);
         }
         catch (Exception ex)
         {
            MessageSb.Append(ex.Message);
            DbConn.Close();
            return null;
         }
      }

      /// <summary>
      /// Opens the connection on the data store and makes the command.
      /// </summary>
      private SqlCommand OpenCommand(string sql, SqlParameter[] sqlParams)
      {
         DbConn.Open();
         ChangeDataStore();
         var cmd = new SqlCommand(sql, DbConn);
         cmd.Parameters.AddRange(sqlParams);
         return cmd;
      }

      public SqlParameter[] GetSqlParams(List<Argument> args)
      {
         return args.Select(a => new SqlParameter(a.ParamName, a.Value ?? DBNull.Value)).ToArray();
      }

      /// <summary>
      /// Writes the arguments as conditions, each joined by argumentOperator, or by its own
      /// operator when that is null; the first gets no operator when isFirst is set.
      /// </summary>
      public string GetSqlParamArgs(List<Argument> args, string argumentOperator, bool isFirst)
      {
         var sb = new StringBuilder();
         foreach (var arg in args)
         {
            if (!isFirst)
               sb.AppendFormat(" {0} ", argumentOperator ?? arg.ArgumentOperator);
            sb.AppendFormat("{0} {1} {2}", arg.Expression, arg.ExpressionOperator, arg.ParamName);
            isFirst = false;
         }
         return sb.ToString();
      }

      /// <summary>
      /// Gives each argument whose parameter name an earlier one has a name of its own.
      /// </summary>
      public List<Argument> RenameDuplicatParams(List<Argument> args)
      {
         for (var i = 1; i < args.Count; i++)
         {
            if (args.Take(i).Any(a => a.ParamName == args[i].ParamName))
               args[i].ParamName += i;
         }
         return args;
      }

      public static string GetEntityDataStoreName(string parent, string entity)
      {
         return "tbl" + (entity ?? AppUtils.GetChildName(parent));
      }

      public static string GetEntityDataStorePkName(string parent, string entity)
      {
         return ReflectionUtility.GetPropertyName((IDataEntity e) => e.ID);
      }

      public static SqlDbType GetDbType(Type type)
      {
         if (type == typeof(int))
            return SqlDbType.Int;
         return type == typeof(bool) ? SqlDbType.Bit : SqlDbType.NVarChar;
      }

      public static int GetDbTypeDefaultLength(SqlDbType sqlDbType)
      {
         return sqlDbType == SqlDbType.NVarChar ? 4000 : 0;
      }

      /// <summary>
      /// None of the types that GetDbType gives takes a scale.
      /// </summary>
      public static int GetDbTypeDefaultPrecision(SqlDbType sqlDbType)
      {
         return 0;
      }

      public static string GetDbTypeDefaultValue(SqlDbType sqlDbType)
      {
         return sqlDbType == SqlDbType.NVarChar ? null : "0";
      }
   }
}
