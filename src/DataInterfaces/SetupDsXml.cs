using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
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
        /// <param name="parents">The entity list. If not passed, all parents 
        /// in data store are returned. 
        /// </param>
        public SortedList GetDataStoreEntityList(List<string> parents)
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
                    // A null or empty filter returns every parent found. Files with the same name
                    // but different extensions give one parent.
                    if (parents == null || parents.Count <= 0)
                        parentList[parent] = child;
                    else
                    {
                        foreach (string ent in parents)
                        {
                            if (string.Equals(AppUtils.GetParentName(ent), parent))
                                parentList[parent] = child;
                        }
                    }
                }
            }
            return parentList;
        }

        public bool CreateDataStore(string dataStoreName)
        {
            return Run(() => Directory.CreateDirectory(dataStoreName).Exists);
        }

        /// <summary>
        /// Creates the parent file with its inline schema: a DataSet named after the parent with
        /// one table, named after the entity, that holds the ID. An existing file stays.
        /// </summary>
        public bool CreateEntityInDataStore(string entityName)
        {
            var ds = new DataSet(AppUtils.GetParentName(entityName));
            ds.Tables.Add(entityName).Columns.Add("ID", typeof(int));
            return Run(() =>
            {
                using (var file = new FileStream(GetFileName(ds.DataSetName), FileMode.CreateNew))
                    ds.WriteXml(file, XmlWriteMode.WriteSchema);
                return true;
            });
        }

        public bool CreateFieldInDataStore(string entityName, string fieldName, Type dataType)
        {
            return Run(() =>
            {
                DataSet ds = ReadDataSet(entityName);
                ds.Tables[entityName].Columns.Add(fieldName, dataType);
                ds.WriteXml(GetFileName(ds.DataSetName), XmlWriteMode.WriteSchema);
                return true;
            });
        }

        public bool DeleteEntityFromDataStore(string entityName)
        {
            return Run(() =>
            {
                File.Delete(GetFileName(AppUtils.GetParentName(entityName)));
                return true;
            });
        }

        public SortedList<string, Type> GetDataStoreEntityFields(string entity)
        {
            var fields = new SortedList<string, Type>();
            Run(() =>
            {
                foreach (DataColumn dc in ReadDataSet(entity).Tables[entity].Columns)
                    fields.Add(dc.ColumnName, dc.DataType);
                return true;
            });
            return fields;
        }

        private DataSet ReadDataSet(string entityName)
        {
            var ds = new DataSet();
            ds.ReadXml(GetFileName(AppUtils.GetParentName(entityName)), XmlReadMode.ReadSchema);
            return ds;
        }
    }
}
