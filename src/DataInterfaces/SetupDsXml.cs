using System.Collections;
using System.Collections.Generic;
using System.IO;
using FenviTec.Publisher.Common.App;
using FenviTec.Publisher.Data.DataInterfaces;
using FenviTec.Publisher.Setup.Interfaces;

namespace FenviTec.Publisher.Setup.DataInterfaces
{
    public class SetupDsXml : DmXmlBase, IDataStoreBase
    {
        /// <summary>
        /// Gets the list of existing parent entities. 
        /// </summary>
        /// <param name="parents">The parent list. If not passed, all parents 
        /// in data store are returned. 
        /// </param>
        public SortedList GetParentList(List<string> parents)
        {
            var parentList = new SortedList();
            // Each file directly under the data store directory is treated as one parent entity,
            // named by its file name without extension.
            foreach (string file in Directory.GetFiles(DataStoreName))
            {
                var parent = Path.GetFileNameWithoutExtension(file);
                string child = AppUtils.GetChildObjectName(parent, null);
                if (!string.IsNullOrEmpty(parent) && !string.IsNullOrEmpty(child))
                {
                    // A null or empty filter returns every parent found. SortedList.Add throws on
                    // a duplicate key, so two files with the same name but different extensions
                    // would fail here.
                    if (parents == null || parents.Count <= 0)
                        parentList.Add(parent, child);
                    else
                    {
                        foreach (string ent in parents)
                        {
                            if (string.Equals(ent, parent))
                                parentList.Add(parent, child);
                        }
                    }
                }
            }
            return parentList;
        }
    }
}
