namespace FenviTec.Publisher.Common.Keys
{
   /// <summary>
   /// The form validations that the application's forms need; each value is the record's ID.
   /// </summary>
   public enum FormValidationKeys
   {
      Email = 1,
      Url = 2
   }

   /// <summary>
   /// The user messages that the application's mails need; each value is the record's ID.
   /// </summary>
   public enum UserMessageKeys
   {
      Registration = 1,
      PasswordReminder = 2
   }
}
