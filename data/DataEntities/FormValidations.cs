/*
 * Serializable form validation records: the parent holds its records as Items, each with an ID, a
 * validation expression and a message.
 */
using System.Xml.Serialization;
using FenviTec.Publisher.Data.Interfaces;

namespace FenviTec.Publisher.Data.DataEntities
{
   [XmlRoot(Namespace = "", IsNullable = false)]
   public class FormValidations : IDataEntities<FormValidationsFormValidation>
   {
      /// <summary>
      /// Each record is a FormValidation element directly under the root, with no wrapping element.
      /// </summary>
      [XmlElement("FormValidation")]
      public FormValidationsFormValidation[] Items { get; set; }
   }

   [XmlType(AnonymousType = true)]
   public class FormValidationsFormValidation : IDataEntity
   {
      public int ID { get; set; }
      public string ValidationExpression { get; set; }
      public string Message { get; set; }
   }
}
