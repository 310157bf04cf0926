using System;
using System.Configuration;
using System.IO;
using System.Text;

namespace FenviTec.Publisher.Data.DataInterfaces
{
   /// <summary>
   /// The XML data store: the folder that the "DataStoreName" setting names, one file
   /// "Parent.xml" a parent.
   /// </summary>
   public class DmXmlBase
   {
      public DmXmlBase()
      {
         MessageSb = new StringBuilder();
      }

      public string DataStoreName
      {
         get { return ConfigurationManager.AppSettings["DataStoreName"]; }
      }

      public StringBuilder MessageSb { get; private set; }

      public string Message
      {
         get { return MessageSb.ToString(); }
      }

      public string GetFileName(string parent)
      {
         return Path.Combine(DataStoreName, parent + ".xml");
      }

      /// <summary>
      /// Runs a store action; a failure is added to the message and gives the default result.
      /// </summary>
      protected T Run<T>(Func<T> action)
      {
         try
         {
            return action();
         }
         catch (Exception ex)
         {
            MessageSb.Append(ex.Message);
            return default(T);
         }
      }
   }
}
