using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using System.Text;
using FenviTec.Common.System.Reflection;
using FenviTec.Publisher.Common.App;
using FenviTec.Publisher.Data.Interfaces;
using FenviTec.Publisher.Setup.Interfaces;

namespace FenviTec.Publisher.Setup.DataInterfaces
{
    public class DsSetup
    {
        private const string AssName = "FenviTec.Publisher.Data";
        private const string NamespaceName = "FenviTec.Publisher.Data.DataEntities";

        private readonly IDataStoreBase _dsBase;
        readonly Assembly _ass;
        StringBuilder _message;

        public DsSetup()
            : this(null)
        {
        }

        public DsSetup(IDataStoreBase dsBase)
        {
            // An injected store wins; otherwise the "DataManager" setting picks SQL only on an
            // exact match of "DmDbSql", and any other or missing value falls back to XML.
            _dsBase = dsBase ?? (ConfigurationManager.AppSettings["DataManager"] == "DmDbSql"
                ? (IDataStoreBase)new SetupDsDbSql()
                : new SetupDsXml());
            _ass = Assembly.Load(AssName);
            _message = new StringBuilder();
        }

        /// <summary>
        /// Gets the list of entities current in data store.
        /// </summary>
        /// <returns>The list of all entities currently in data store</returns>
        public List<string> GetEntitiesInDataStore(List<string> entityList)
        {
            SortedList parents = _dsBase.GetDataStoreEntityList(entityList);
            var parentList = new List<string>();
            string parent;
            foreach (object key in parents.GetKeyList())
            {
                // Keys that GetChildName maps to null are skipped, so they never count as present
                // in the store.
                parent = AppUtils.GetChildName(key.ToString());
                if (parent != null)
                {
                    if (entityList == null || entityList.Contains(parent))
                        parentList.Add(parent);
                }
            }
            return parentList;
        }

        /// <summary>
        /// Gets the list of entities currently created in application.
        /// </summary>
        /// <returns>The list of all entities currently looked up through reflection.</returns>
        private List<string> GetEntitiesInApp(ICollection<string> entityList)
        {
            var parentList = new List<string>();
            List<string> list = ReflectionUtility.GetAllClassesInAssembly(AssName,NamespaceName);
            foreach (string item in list)
            {
                string parent = null;
                // A class counts as an entity only when it is a parent and its derived child name
                // resolves to a child class; otherwise it is dropped.
                if (IsParent(item))
                {
                    parent = AppUtils.GetChildName(item);
                    string child = AppUtils.GetChildObjectName(item, parent);
                    if (!IsChild(child))
                        parent = null;
                }
                if (parent != null)
                { 
                    // A null filter keeps every entity; an empty list keeps none, because Contains
                    // is then always false.
                    if (entityList == null || entityList.Contains(parent))
                        parentList.Add(parent);
                }
            }
            return parentList;
        }

        /// <summary>
        /// Gets a list of entities not in the current data source backend.
        /// </summary>
        public List<string> GetEntititesNotInDataStore(List<string> entities)
        {
            var missingEntitiesInDataStore = new List<string>();
            List<string> dbEntities = GetEntitiesInDataStore(entities);
            List<string> appEntities = GetEntitiesInApp(entities);
            foreach (string entity in appEntities)
            {
                if (!dbEntities.Contains(entity))
                    missingEntitiesInDataStore.Add(entity);
            }
            return missingEntitiesInDataStore;
        }

        public bool CreateDataStore()
        {
            return _dsBase.CreateDataStore(ConfigurationManager.AppSettings["DataStoreName"]);
        }

        /// <summary>
        /// Creates the entities in data store.
        /// </summary>
        /// <param name="childEnititiesToCreate">List of entity names as defined in app.config.</param>
        public SortedList CreateEntitiesInDataStore(List<string> childEnititiesToCreate)
        {
            var dsErrorList = new SortedList();
            foreach (string parent in childEnititiesToCreate)
            {
                // Failures do not stop the loop; each failed name is keyed to the store message. A
                // duplicate name in the input would throw on Add if it failed twice.
                bool success = _dsBase.CreateEntityInDataStore(parent);
                if (!success)
                {
                    dsErrorList.Add(parent, _dsBase.Message);
                    // This replaces, rather than appends to, any earlier message text, so only the
                    // last failure's message survives in Message.
                    _message = new StringBuilder(_dsBase.Message);
                }
            }
            return dsErrorList;
        }

        /// <summary>
        /// Deletes the list of entities from data store.
        /// </summary>
        public bool DeleteEntitiesFromDataStore(List<string> childEnititiesToDelete)
        {
            bool allDeleted = true;
            foreach (string name in childEnititiesToDelete)
            {
                if (!_dsBase.DeleteEntityFromDataStore(name))
                    allDeleted = false;
            }
            return allDeleted;
        }

        /// <summary>
        /// Gets a list of fields not match data store.
        /// </summary>
        public SortedList<string, SortedList<string, Type>> GetFieldsNotMatchDataStore(List<string> entityList)
        {
            var missingFieldsInDataStore = new SortedList<string, SortedList<string, Type>>();
            List<string> applicationEntities = GetEntitiesInApp(entityList);
            SortedList<string, Type> appFields, dsFields;
            foreach (string entity in applicationEntities)
            {
                dsFields = _dsBase.GetDataStoreEntityFields(entity);
                // An entity whose fields cannot be read is noted, and all its application fields
                // are listed as missing; the scan goes on with the next entity.
                if (dsFields == null || dsFields.Count==0)
                {
                    _message.AppendFormat("Cannot get data store entity fields for {0}. {1}", entity,
                                          _dsBase.Message);
                    dsFields = new SortedList<string, Type>();
                }
                foreach (KeyValuePair<string, Type> pair in GetAppEntityFields(entity))
                {
                    // A field is listed when its name is absent or the store's field of that name
                    // has another type.
                    if (!dsFields.ContainsKey(pair.Key) || dsFields[pair.Key] != pair.Value)
                    {
                        if (missingFieldsInDataStore.ContainsKey(entity))
                            missingFieldsInDataStore[entity].Add(pair.Key, pair.Value);
                        else
                        {
                            appFields = new SortedList<string, Type> { { pair.Key, pair.Value } };
                            missingFieldsInDataStore.Add(entity,appFields);
                        }
                    }
                }
            }
            return missingFieldsInDataStore;
        }

        /// <summary>
        /// Creates the fields that are in application but not in data 
        /// store.
        /// </summary>
        /// <param name="missingFields">The fields not matching 
        /// data store.</param>
        public bool CreateFieldsNotMatchDataStore(SortedList<string, SortedList<string, Type>> missingFields)
        {
            bool allCreated = true;
            foreach (KeyValuePair<string, SortedList<string, Type>> pair in missingFields)
            {
                foreach (KeyValuePair<string, Type> appField in pair.Value)
                {
                    if (!_dsBase.CreateFieldInDataStore(pair.Key, appField.Key, appField.Value))
                    {
                        _message.AppendFormat("Create entity field {0}.{1} of type {2} failed. {3} ", pair.Key,
                                              appField.Key, appField.Value, _dsBase.Message);
                        allCreated = false;
                    }
                }
            }
            return allCreated;
        }

        /// <summary>
        /// Creates any missing fields that are in application entities but 
        /// not in data store DataStore.
        /// </summary>
        /// <returns>False, if any fails. 
        /// N.B. Does not delete fields in data store if not in application.</returns>
        public bool CreateMissingFieldsInDataStore()
        {
            // Both this check and the call below run the full field comparison, so each store
            // lookup is repeated.
            if (FieldsMatchDataStore)
                return true;

            List<string> entities = GetEntitiesFromAppConfig();

            return CreateFieldsNotMatchDataStore(GetFieldsNotMatchDataStore(entities));
        }

        /// <summary>
        /// Creates any missing entities within DataStore.
        /// </summary>
        /// <returns>False, if any fails. 
        /// N.B. Does not delete entities in data store if not in application.</returns>
        public bool CreateMissingEntittiesInDataStore()
        {
            if (EntitiesAreInDataStore) return true;
            List<string> dataEntities = GetEntitiesFromAppConfig();

            var entitiesToCreate = new List<string>();
            foreach (string entity in dataEntities)
            {
                // EntitiesInDataStore re-reads the configuration and queries the store on every
                // pass of this loop.
                if (!EntitiesInDataStore.Contains(entity))
                    entitiesToCreate.Add(entity);
            }
            SortedList errs=CreateEntitiesInDataStore(entitiesToCreate);
            return errs.Count == 0;
        }

        /// <summary>
        /// Gets a the list of entities set in the app.config to export.
        /// </summary>
        public List<string> GetEntitiesFromAppConfig()
        {
            var list = new List<string>();
            string ents = ConfigurationManager.AppSettings["Entities"];
            if (String.IsNullOrEmpty(ents))
                return list;
            // Names are split on commas only, with no trimming, so "A, B" yields " B" with a
            // leading space, which will not match a class name.
            list = new List<string>(ents.Split(','));
            return list;
        }

        /// <summary>
        /// Imports data to the data store. 
        /// </summary>
        /// <param name="entitiesToImport">List of entities as defined in app.config.</param>
        public bool ImportData(IDataStoreBase sourceDmBase, List<string> entitiesToImport)
        {
            bool imported = false;
            SortedList parents = sourceDmBase.GetDataStoreEntityList(entitiesToImport);
            foreach (DictionaryEntry pair in parents)
            {
                // With a filter, the parent's entity name must appear in it for the pair to be
                // imported.
                if (entitiesToImport == null || entitiesToImport.Contains(AppUtils.GetChildName(pair.Key.ToString())))
                {
                    string parentTypeName = string.Format("{0}.{1}", NamespaceName, pair.Key);
                    Type parentType;
                    // GetMember returns an array, never null, so this branch is always taken;
                    // GetType can then return null and the pair is skipped at the check below.
                    if (GetType().GetMember(parentTypeName) != null)
                        parentType = _ass.GetType(parentTypeName);
                    else
                    {
                        _message.AppendFormat("Entity {0} cannot be found in namespace {1};", parentTypeName, GetType().Namespace);
                        // The break ends the whole import, not just this pair, so later entities
                        // are not imported.
                        break;
                    }

                    string childTypeName = string.Format("{0}.{1}", NamespaceName, pair.Value);
                    Type childType;
                    if (GetType().GetMember(childTypeName) != null)
                        childType = _ass.GetType(childTypeName);
                    else
                    {
                        _message.AppendFormat("Entity {0} cannot be found in namespace {1};", childTypeName, GetType().Namespace);
                        break;
                    }

                    // Either type is null here when the data assembly does not hold it.
                    if (parentType != null && childType != null)
                    {
                        Type type = typeof (Import<,>);
                        // The open generic's parameter array is reused as the argument array: slot
                        // 0 takes the parent type and slot 1 the child type, matching
                        // Import<TParent,TChild>.
                        Type[] genericTypes = type.GetGenericArguments();

                        genericTypes[0] = parentType;
                        genericTypes[1] = childType;

                        Type genericType = type.MakeGenericType(genericTypes);
                        var importer = (IImport)Activator.CreateInstance(genericType);
                        int cnt = importer.ImportEntity();
                        _message.Append(importer.Message);
                        // An importer reporting zero records adds no message and does not set the
                        // result, so the method returns true only if at least one entity imported
                        // records.
                        if (cnt > 0)
                        {
                            _message.AppendFormat("Imported entity {0}: {1} records;", pair.Key, cnt);
                            imported = true;
                        }
                    }
                }
            }

            return imported;
        }

        public Type GetTypeFromClassName(string className)
        {
            // The type is found by creating an instance, so it needs a public parameterless
            // constructor, and any constructor side effects run on every call.
            object instance = _ass.CreateInstance(string.Format("{0}.{1}", NamespaceName, className));
            return instance == null ? null : instance.GetType();
        }


        /// <summary>
        /// Determines whether the named class is a parent.
        /// </summary>
        /// <param name="className">Name of the class.</param>
        private bool IsParent(string className)
        {
            Type type = GetTypeFromClassName(className);
            if (type == null)
                return false;
            foreach (Type t in type.GetInterfaces())
            {
                if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(IDataEntities<>)))
                    return true;
            }
            return false;
        }

        /// <summary>
        ///  Gets whether the class is a child class
        /// </summary>
        /// <param name="className">Name of the class.</param>
        private bool IsChild(string className)
        {
            Type type = GetTypeFromClassName(className);
            // IsAssignableFrom with a null type returns false, so this runs safely before the null
            // check.
            if (typeof(IDataEntity).IsAssignableFrom(type))
                return true; //does not describe generic interface
            if (type == null)
                return false;
            foreach (Type t in type.GetInterfaces())
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IDataEntity))
                    return true;
            }
            return false;
        }

        public SortedList<string, Type> GetAppEntityFields(string entity)
        {
            var entityFields = new SortedList<string, Type>();
            Type type = GetTypeFromClassName(AppUtils.GetChildObjectName(null, entity));
            if (type == null)
                return entityFields;
            var properties = type.GetProperties();
            foreach (var prop in properties)
            {
                // "ID" and any property ending in "Specified" are never compared or created as
                // fields.
                if (!prop.Name.Equals("ID") && !prop.Name.EndsWith("Specified"))
                    entityFields.Add(prop.Name, prop.PropertyType);
            }
            return entityFields;
        }
        #region Properties
        
        /// <summary>
        /// Gets whether all current entities defined in app.config exist in data store.
        /// </summary>
        public bool EntitiesAreInDataStore
        {
            get
            {
                // Each property here re-reads the configuration and queries the store and
                // reflection anew on every access, so the results are not cached.
                List<string> entityList = GetEntitiesFromAppConfig();
                return (GetEntititesNotInDataStore(entityList).Count == 0);
            }
        }

        /// <summary>
        /// Gets a list of entities currently in database.
        /// </summary>
        public List<string> EntitiesInDataStore
        {
            get
            {
                List<string> entityList = GetEntitiesFromAppConfig();
                return GetEntitiesInDataStore(entityList);
            }
        }

        /// <summary>
        /// Gets a list of entities currently created in app.config.
        /// </summary>
        public List<string> EntitiesInApp
        {
            get
            {
                List<string> entityList = GetEntitiesFromAppConfig();
                return GetEntitiesInApp(entityList);
            }
        }

        /// <summary>
        /// Gets a missing list of entities not in the current data source backend.
        /// </summary>
        public List<string> EntitiesNotInDataStore
        {
            get
            {
                List<string> entityList = GetEntitiesFromAppConfig();
                return GetEntititesNotInDataStore(entityList);
            }
        }

        /// <summary>
        /// Gets whether all fields in entities defined in app.config match 
        /// those in the data store.
        /// </summary>
        public bool FieldsMatchDataStore
        {
            get
            {
                List<string> entityList = GetEntitiesFromAppConfig();
                return GetFieldsNotMatchDataStore(entityList).Count == 0;
            }
        }


        /// <summary>
        /// Gets a list of fields not match data store defined in app.config.
        /// </summary>
        public SortedList<string, SortedList<string, Type>> FieldsNotMatchDataStore
        {
            get
            {
                List<string> entityList = GetEntitiesFromAppConfig();
                return GetFieldsNotMatchDataStore(entityList);
            }
        }

        public string Message
        {
            // An empty buffer is reported as null rather than an empty string.
            get { return _message.Length <= 0 ? null : _message.ToString(); }
        }

        #endregion
    }
}
