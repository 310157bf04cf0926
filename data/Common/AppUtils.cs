namespace FenviTec.Publisher.Common.App
{
   /// <summary>
   /// Goes between entity (child) names, parent names (entity plus "s") and the child object
   /// names (parent plus entity) that xsd.exe gives nested record types.
   /// </summary>
   public static class AppUtils
   {
      public static string GetChildName(string parent)
      {
         return parent != null && parent.Length > 1 && parent.EndsWith("s") ? parent.Substring(0, parent.Length - 1) : null;
      }

      public static string GetParentName(string child)
      {
         return string.IsNullOrEmpty(child) ? null : child + "s";
      }

      public static string GetChildObjectName(string parent, string child)
      {
         parent = parent ?? GetParentName(child);
         child = child ?? GetChildName(parent);
         return parent == null || child == null ? null : parent + child;
      }
   }
}
