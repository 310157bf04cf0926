/*
 * Builds one sorted list of setup problems when constructed. It starts with the configuration keys
 * that ConfigurationManagerHelper reports as missing, then adds the form-validation and
 * user-message records that DataCheck finds incomplete. Each source adds an entry only when its
 * key is not yet present, so the first error recorded under a key is kept. The list can be read as
 * a SortedList or as semicolon-terminated text with one entry per line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using FenviTec.Common.System.Reflection;
using FenviTec.Publisher.Common.Keys;
using FenviTec.Publisher.Data;
using FenviTec.Publisher.Data.DataEntities;
using FenviTec.Publisher.Setup.Configuration;
using FenviTec.Publisher.Data.DataInterfaces;
using FenviTec.Publisher.Data.DataManagers;

namespace FenviTec.Publisher.Setup.DataManagers
{
   public class DataSetup
   {
      private readonly SortedList _requiredRecordsErrors;

      #region Constructors
      public DataSetup()
      {
         // The key is formatted with a "Config key" prefix when added, and checked as added.
         _requiredRecordsErrors = new SortedList();
         foreach (var key in ConfigurationManagerHelper.MissingKeys)
         {
            if (!_requiredRecordsErrors.Contains(string.Format("Config key {0}", key)))
            {
               _requiredRecordsErrors.Add(string.Format("Config key {0}", key), "Is null");
            }
         }
         GetFormValidationsKeyErrors(typeof(FormValidationKeys));
         GetUserMessagesErrors(typeof(UserMessageKeys));
      }
      #endregion

      #region Methods
      /// <summary>
      /// Passes the key type and the ValidationExpression and Message property names to DataCheck
      /// over an EmFormValidations manager, then merges the incomplete records it returns.
      /// </summary>
      public void GetFormValidationsKeyErrors(Type type)
      {
         var mg = new EmFormValidations();
         var dataCheck = new DataCheck<FormValidations, FormValidationsFormValidation>(mg);
         var colNames = new List<string>{
         ReflectionUtility.GetPropertyName((FormValidationsFormValidation i) => i.ValidationExpression),
         ReflectionUtility.GetPropertyName((FormValidationsFormValidation i) => i.Message)};
         var ret = dataCheck.GetIncompleteRecordsByKey(type, colNames);
         foreach (DictionaryEntry de in ret)
         {
            // The Contains check prevents the ArgumentException that SortedList.Add would throw
            // for a key already added by the config scan.
            if (!_requiredRecordsErrors.Contains(de.Key))
            {
               _requiredRecordsErrors.Add(de.Key, de.Value);
            }
         }
      }
      /// <summary>
      /// Same merge as the form-validation check, over EmUserMessages with the UserMessageName and
      /// TemplateFilename columns.
      /// </summary>
      public void GetUserMessagesErrors(Type type)
      {
         var mg = new EmUserMessages();
         var dataCheck = new DataCheck<UserMessages, UserMessagesUserMessage>(mg);
         var colNames = new List<string>{
         ReflectionUtility.GetPropertyName((UserMessagesUserMessage i) => i.UserMessageName),
         ReflectionUtility.GetPropertyName((UserMessagesUserMessage i) => i.TemplateFilename)};
         var ret = dataCheck.GetIncompleteRecordsByKey(type, colNames);
         foreach (DictionaryEntry de in ret)
         {
            if (!_requiredRecordsErrors.Contains(de.Key))
            {
               _requiredRecordsErrors.Add(de.Key, de.Value);
            }
         }
      }
      #endregion

      #region Accessors and Mutators
      public SortedList RequiredRecordsErrors { get { return _requiredRecordsErrors; } }
      public string RequiredRecordsErrorsCsv
      {
         get
         {
            var strBuilder = new StringBuilder();
            foreach (DictionaryEntry de in RequiredRecordsErrors)
            {
               // Each entry becomes "key: value;" followed by a line break, so a missing key K
               // yields "Config key K: Is null;".
               strBuilder.AppendFormat("{0}: {1};", de.Key, de.Value);
               strBuilder.AppendLine();
            }
            // An empty list yields null rather than an empty string; the last line break goes
            // before Trim strips the trailing ';'.
            return strBuilder.Length <= 0 ? null : strBuilder.ToString().TrimEnd().Trim(';');
         }
      }
      #endregion

   }
}
