/*
 * Keeps a parent's records in its XML file and changes them by loading the whole document, editing
 * the record nodes and saving it back. Select deletes the non-matching records from the loaded
 * copy before deserializing the parent. Insert serializes the child as a lone element and appends
 * it under the root, and Delete removes nodes by ID. Each action runs inside Run, so a failure
 * goes to Message and gives null or 0.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using FenviTec.Publisher.Common.App;
using FenviTec.Publisher.Data.Interfaces;

namespace FenviTec.Publisher.Data.DataInterfaces
{
   /// <summary>
   /// The XML data manager: reads and writes the records of a parent file with XPath and
   /// XmlSerializer, keeping the rest of the file (such as its inline schema) as it is.
   /// </summary>
   public class DmXmlXPath<TParent, TChild> : DmXmlBase, IDataManager<TParent, TChild>
      where TParent : IDataEntities<TChild>
      where TChild : IDataEntity
   {
      private static readonly string ParentName = typeof(TParent).Name;
      private static readonly string ChildName = AppUtils.GetChildName(ParentName);
      private static readonly XmlSerializer ParentSerializer = new XmlSerializer(typeof(TParent));
      /// <summary>
      /// Rooted at the child name, e.g. FormValidation, so a serialized record looks like the
      /// elements of the parent file.
      /// </summary>
      private static readonly XmlSerializer ChildSerializer = new XmlSerializer(typeof(TChild), new XmlRootAttribute(ChildName));

      public TParent Select(List<Argument> filterExpressions)
      {
         return Run(() =>
         {
            var doc = Load();
            if (filterExpressions != null && filterExpressions.Count > 0)
               Remove(doc, string.Format("not({0})", GetXPathArgs(filterExpressions)));
            return (TParent)ParentSerializer.Deserialize(new XmlNodeReader(doc));
         });
      }

      public int Insert(TChild child)
      {
         return Run(() =>
         {
            var doc = Load();
            var writer = new StringWriter();
            var ns = new XmlSerializerNamespaces();
            // The empty prefix mapping keeps the xsi and xsd namespace declarations off the record
            // element.
            ns.Add("", "");
            ChildSerializer.Serialize(writer, child, ns);
            var record = new XmlDocument();
            record.LoadXml(writer.ToString());
            doc.DocumentElement.AppendChild(doc.ImportNode(record.DocumentElement, true));
            doc.Save(GetFileName(ParentName));
            return 1;
         });
      }

      public int Delete(int id)
      {
         return Run(() =>
         {
            var doc = Load();
            // The file is saved even when nothing matched, and the count is then 0.
            var count = Remove(doc, string.Format("ID = {0}", id));
            doc.Save(GetFileName(ParentName));
            return count;
         });
      }

      private XmlDocument Load()
      {
         var doc = new XmlDocument();
         doc.Load(GetFileName(ParentName));
         return doc;
      }

      /// <summary>
      /// Removes the records that match the XPath predicate; returns how many.
      /// </summary>
      private static int Remove(XmlDocument doc, string predicate)
      {
         var nodes = doc.SelectNodes(string.Format("/*/{0}[{1}]", ChildName, predicate)).Cast<XmlNode>().ToList();
         nodes.ForEach(n => n.ParentNode.RemoveChild(n));
         return nodes.Count;
      }

      private static string GetXPathArgs(List<Argument> args)
      {
         var sb = new StringBuilder();
         foreach (var arg in args)
            sb.AppendFormat(sb.Length == 0 ? "{1} {2} '{3}'" : " {0} {1} {2} '{3}'",
                            arg.ArgumentOperator.ToLower(), arg.Expression, arg.ExpressionOperator, arg.Value);
         return sb.ToString();
      }
   }
}
