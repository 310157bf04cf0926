// Example: a caller of the setup back end running the setup in order. It reads App.config, or the
// config file given as its argument (Sql.config: the same settings on SQL Server).
using System;
using System.Configuration;
using FenviTec.Publisher.Setup.DataInterfaces;
using FenviTec.Publisher.Setup.DataManagers;

namespace Example
{
   public static class Program
   {
      public static void Main(string[] args)
      {
         // APP_CONFIG_FILE has to be set before ConfigurationManager first reads settings, or
         // App.config stays in use.
         if (args.Length > 0)
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", System.IO.Path.GetFullPath(args[0]));
         // The connection test and the XML import run only when the settings pick SQL Server.
         var sql = ConfigurationManager.AppSettings["DataManager"] == "DmDbSql";
         if (sql)
            Console.WriteLine("Test connection: {0}", new SetupDsDbSql().TestConnection());
         // A null error list prints as complete.
         Console.WriteLine("Settings and required records: {0}", new DataSetup().RequiredRecordsErrorsCsv ?? "complete");
         var setup = new DsSetup();
         // The steps run in this order: the store, then missing entities, then missing fields,
         // then the checks of what still differs.
         Console.WriteLine("Create data store: {0}", setup.CreateDataStore());
         Console.WriteLine("Entities in application: {0}", string.Join(", ", setup.EntitiesInApp));
         Console.WriteLine("Entities in data store: {0}", string.Join(", ", setup.EntitiesInDataStore));
         Console.WriteLine("Create missing entities: {0}", setup.CreateMissingEntittiesInDataStore());
         Console.WriteLine("Create missing fields: {0}", setup.CreateMissingFieldsInDataStore());
         Console.WriteLine("Entities not in data store: {0}", string.Join(", ", setup.EntitiesNotInDataStore));
         Console.WriteLine("Entities with fields not matching the data store: {0}", string.Join(", ", setup.FieldsNotMatchDataStore.Keys));
         if (sql)
         {
            // The XML store is the source of this import.
            Console.WriteLine("Import the XML store: {0}", setup.ImportData(new SetupDsXml(), null));
            // Repeated after the import to show whether the imported records completed the
            // required set.
            Console.WriteLine("Settings and required records: {0}", new DataSetup().RequiredRecordsErrorsCsv ?? "complete");
         }
         // Printed last, so it follows every step that ran on setup.
         Console.WriteLine("Message: {0}", setup.Message);
      }
   }
}
