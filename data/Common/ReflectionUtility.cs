using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace FenviTec.Common.System.Reflection
{
   public static class ReflectionUtility
   {
      /// <summary>
      /// Gets the name of the property that a lambda such as <c>i => i.Name</c> reads.
      /// </summary>
      public static string GetPropertyName<T, TProperty>(Expression<Func<T, TProperty>> property)
      {
         return ((MemberExpression)property.Body).Member.Name;
      }

      /// <summary>
      /// Gets the names of all classes in a namespace of the named assembly.
      /// </summary>
      public static List<string> GetAllClassesInAssembly(string assemblyName, string namespaceName)
      {
         return Assembly.Load(assemblyName).GetTypes()
            .Where(t => t.IsClass && t.Namespace == namespaceName).Select(t => t.Name).ToList();
      }
   }
}
