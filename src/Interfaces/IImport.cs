/*
 * The contract for an entity import: ImportEntity returns a count, and Message holds its text.
 */
namespace FenviTec.Publisher.Setup.Interfaces
{
   public interface IImport
   {
      int ImportEntity();
      string Message { get; }
   }
}
