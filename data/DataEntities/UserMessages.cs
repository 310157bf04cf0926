/*
 * Serializable user message records: the parent holds its records as Items, each with an ID, a
 * message name and a template file name.
 */
using System.Xml.Serialization;
using FenviTec.Publisher.Data.Interfaces;

namespace FenviTec.Publisher.Data.DataEntities
{
   [XmlRoot(Namespace = "", IsNullable = false)]
   public class UserMessages : IDataEntities<UserMessagesUserMessage>
   {
      /// <summary>
      /// Each record is a UserMessage element directly under the root, with no wrapping element.
      /// </summary>
      [XmlElement("UserMessage")]
      public UserMessagesUserMessage[] Items { get; set; }
   }

   [XmlType(AnonymousType = true)]
   public class UserMessagesUserMessage : IDataEntity
   {
      public int ID { get; set; }
      public string UserMessageName { get; set; }
      public string TemplateFilename { get; set; }
   }
}
