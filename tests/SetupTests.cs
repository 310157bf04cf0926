/*
 * Runs the setup jobs against a fresh store for each test, for both the XML folder data manager
 * and the SQL data manager. The static constructor starts SqlServerStandIn.Server on the host and
 * port taken from the configured connection string. Use then rewrites the exe's app settings to a
 * new store name and, if asked, seeds that store with the example records. Each test then calls
 * the setup or store classes, which read those settings. Test parallelization is turned off
 * because every test rewrites the same config file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using FenviTec.Publisher.Data.DataEntities;
using FenviTec.Publisher.Data.DataInterfaces;
using FenviTec.Publisher.Data.DataManagers;
using FenviTec.Publisher.Setup.DataInterfaces;
using FenviTec.Publisher.Setup.DataManagers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenviTec.Publisher.Setup.Tests
{
   /// <summary>
   /// The setup jobs, run as a caller runs them, on a new store (a folder or a database of the
   /// SQL Server stand-in) named in the settings of each test.
   /// </summary>
   public class SetupTests
   {
      private static readonly string Connection = ConfigurationManager.AppSettings["DbConnectionString"];
      /// <summary>
      /// Expected lists are compared with Assert.Equal, so the setup calls must return entities in
      /// this order.
      /// </summary>
      private static readonly string[] Entities = { "FormValidation", "UserMessage" };

      static SetupTests()
      {
         var source = Regex.Match(Connection, @"Data Source=([^,;]+),(\d+)");
         SqlServerStandIn.Server.Start(IPAddress.Parse(source.Groups[1].Value), int.Parse(source.Groups[2].Value));
      }

      /// <summary>
      /// Points the settings at a new store; with records, its XML folder is a copy of the
      /// example's, and a SQL database is built and imported from it.
      /// </summary>
      private static DsSetup Use(string dataManager, bool withRecords = false, string connection = null)
      {
         // The "N" format gives 32 hex digits with no hyphens, so each call gets its own folder or
         // database name.
         var name = "Store" + Guid.NewGuid().ToString("N");
         var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
         var settings = new Dictionary<string, string> { { "DataManager", dataManager }, { "DataStoreName", name },
            { "Entities", string.Join(",", Entities) }, { "DbConnectionString", connection ?? Connection } };
         foreach (var setting in settings)
         {
            // The old key is removed first so that the saved setting holds only the new value.
            config.AppSettings.Settings.Remove(setting.Key);
            config.AppSettings.Settings.Add(setting.Key, setting.Value);
         }
         config.Save();
         // Without the refresh, ConfigurationManager.AppSettings would keep serving the cached
         // values from before Save. DsSetup is built only after this, so any settings it reads are
         // the new store's.
         ConfigurationManager.RefreshSection("appSettings");
         var setup = new DsSetup();
         if (withRecords)
         {
            // The folder path is relative to the current directory and takes the store's name, so
            // for DmXmlXPath the copied files are the store.
            Directory.CreateDirectory(name);
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "PublisherData")))
               File.Copy(file, Path.Combine(name, Path.GetFileName(file)));
            // For SQL the records are imported from the copied XML files. The && chain stops at
            // the first step that returns false, and setup.Message becomes the failure text.
            if (dataManager == "DmDbSql")
               Assert.True(setup.CreateDataStore() && setup.CreateMissingEntittiesInDataStore() && setup.CreateMissingFieldsInDataStore()
                           && setup.ImportData(new SetupDsXml(), null), setup.Message);
         }
         return setup;
      }

      [Theory, InlineData("DmXmlXPath"), InlineData("DmDbSql")]
      public void CreateDataStoreAndMissingEntities(string dataManager)
      {
         var setup = Use(dataManager);
         Assert.True(setup.CreateDataStore());
         // A new, empty store holds neither configured entity.
         Assert.Equal(Entities, setup.EntitiesNotInDataStore);
         Assert.True(setup.CreateMissingEntittiesInDataStore(), setup.Message);
         Assert.Equal(Entities, setup.EntitiesInDataStore);
         Assert.True(setup.EntitiesAreInDataStore);
      }

      [Theory, InlineData("DmXmlXPath"), InlineData("DmDbSql")]
      public void CreateMissingFields(string dataManager)
      {
         var setup = Use(dataManager);
         setup.CreateDataStore();
         setup.CreateMissingEntittiesInDataStore();
         // Creating the entities alone leaves these two FormValidation fields unmatched.
         Assert.Equal(new[] { "Message", "ValidationExpression" }, setup.FieldsNotMatchDataStore["FormValidation"].Keys);
         Assert.True(setup.CreateMissingFieldsInDataStore(), setup.Message);
         Assert.True(setup.FieldsMatchDataStore);
      }

      [Theory, InlineData("DmXmlXPath"), InlineData("DmDbSql")]
      public void DeleteEntities(string dataManager)
      {
         var setup = Use(dataManager, true);
         Assert.True(setup.DeleteEntitiesFromDataStore(new List<string> { "UserMessage" }));
         Assert.Equal(new[] { "FormValidation" }, setup.GetEntitiesInDataStore(new List<string> { "FormValidation", "UserMessage" }));
         // Passing null still reports the deleted UserMessage, the configured entity that is now
         // absent.
         Assert.Equal(new[] { "UserMessage" }, setup.GetEntititesNotInDataStore(null));
      }

      [Fact]
      public void EntitiesAndFieldsInApp()
      {
         var setup = Use("DmXmlXPath");
         Assert.Equal(Entities, setup.GetEntitiesFromAppConfig());
         Assert.Equal(Entities, setup.EntitiesInApp);
         Assert.Equal(new[] { "TemplateFilename", "UserMessageName" }, setup.GetAppEntityFields("UserMessage").Keys);
      }

      [Fact]
      public void FieldOfAnotherTypeOrOfAnUnreadableEntityDoesNotMatch()
      {
         var setup = Use("DmXmlXPath");
         var store = new SetupDsXml();
         setup.CreateDataStore();
         store.CreateEntityInDataStore("UserMessage");
         // The field is stored as int, so it does not match the app's field. TemplateFilename is
         // stored as string and is not reported.
         store.CreateFieldInDataStore("UserMessage", "UserMessageName", typeof(int));
         store.CreateFieldInDataStore("UserMessage", "TemplateFilename", typeof(string));
         Assert.Equal(new[] { "UserMessageName" }, setup.GetFieldsNotMatchDataStore(new List<string> { "UserMessage" })["UserMessage"].Keys);
         // Overwriting the file with an empty root element leaves the entity unreadable, so every
         // one of its fields is reported.
         File.WriteAllText(store.GetFileName("FormValidations"), "<FormValidations />");
         var fields = setup.GetFieldsNotMatchDataStore(null);
         Assert.Equal(new[] { "Message", "ValidationExpression" }, fields["FormValidation"].Keys);
         Assert.Equal(new[] { "UserMessageName" }, fields["UserMessage"].Keys);
      }

      [Fact]
      public void XmlEntityListTakesFilesOfOneNameAsOneParent()
      {
         var setup = Use("DmXmlXPath", true);
         // A second file with the same base name but another extension does not add a third
         // entity.
         File.WriteAllText(Path.Combine(ConfigurationManager.AppSettings["DataStoreName"], "FormValidations.bak"), "");
         Assert.Equal(Entities, setup.EntitiesInDataStore);
      }

      [Theory, InlineData("DmXmlXPath"), InlineData("DmDbSql")]
      public void RequiredRecordsOfACompleteStore(string dataManager)
      {
         Use(dataManager, true);
         Assert.Null(new DataSetup().RequiredRecordsErrorsCsv);
      }

      [Fact]
      public void RequiredRecordsReportMissingSettingsAndRecordsAndEmptyColumns()
      {
         // The empty connection string produces the "Config key DbConnectionString: Is null" line.
         // The error lines are joined with Environment.NewLine.
         Use("DmXmlXPath", true, "");
         new EmFormValidations().DeleteChild(2);
         var messages = new EmUserMessages();
         messages.DeleteChild(1);
         // The replacement record has no TemplateFilename, which gives the last expected error.
         messages.Insert(new UserMessagesUserMessage { ID = 1, UserMessageName = "Registration" });
         Assert.Equal("Config key DbConnectionString: Is null;" + Environment.NewLine + "FormValidationKeys.Url: Is missing;"
                      + Environment.NewLine + "UserMessageKeys.Registration: Is null: TemplateFilename", new DataSetup().RequiredRecordsErrorsCsv);
      }

      [Fact]
      public void ImportKeepsIdsAndReplacesRecords()
      {
         var setup = Use("DmDbSql", true);
         // Import of FormValidation alone brings back the deleted ID 1 beside ID 2, and the two
         // UserMessage records stay untouched.
         new EmFormValidations().DeleteChild(1);
         Assert.True(setup.ImportData(new SetupDsXml(), new List<string> { "FormValidation" }), setup.Message);
         Assert.Equal(new[] { 1, 2 }, new EmFormValidations().SelectChildrenByFilterExpressions(null).Items.Select(i => i.ID).OrderBy(i => i));
         Assert.Equal(2, new EmUserMessages().SelectChildrenByFilterExpressions(null).Items.Length);
      }

      [Fact]
      public void SqlEntityListTakesEmptyFilterAndStripsPrefixOnly()
      {
         Use("DmDbSql");
         var store = new SetupDsDbSql();
         store.CreateDataStore(ConfigurationManager.AppSettings["DataStoreName"]);
         store.CreateEntityInDataStore("blog");
         // Entity "blog" is stored as "blogs", and an empty filter still lists it.
         Assert.Equal(new[] { "blogs" }, store.GetDataStoreEntityList(new List<string>()).Keys.Cast<string>());
         Assert.Equal("blogsblog", store.GetDataStoreEntityList(new List<string> { "blog" })["blogs"]);
      }

      [Fact]
      public void TestConnection()
      {
         Use("DmDbSql");
         Assert.True(new SetupDsDbSql().TestConnection());
         // The Regex replaces every comma followed by digits, so "…,14330" becomes "…,1". That
         // points the connection at a port where nothing is listening.
         Use("DmDbSql", false, Regex.Replace(Connection, @",\d+", ",1"));
         var store = new SetupDsDbSql();
         Assert.False(store.TestConnection());
         Assert.StartsWith("Connection Error:", store.Message);
      }
   }
}
