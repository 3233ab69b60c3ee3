/*
 * Declares an internal PaperGeneratorException subtype that carries only a message.
 */
namespace Lantaria.PapgenApi {
  internal class NoMoreLicensesException : PaperGeneratorException {

    public NoMoreLicensesException(string message) : base(message) {
    }
  }
}
