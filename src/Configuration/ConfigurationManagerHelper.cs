using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace FenviTec.Publisher.Setup.Configuration
{
   public static class ConfigurationManagerHelper
   {
      private static readonly string[] Keys = { "DataManager", "DataStoreName", "Entities", "DbConnectionString" };

      /// <summary>
      /// Gets the settings that the application reads and that are absent or empty.
      /// </summary>
      public static List<string> MissingKeys
      {
         get { return Keys.Where(k => string.IsNullOrEmpty(ConfigurationManager.AppSettings[k])).ToList(); }
      }
   }
}
