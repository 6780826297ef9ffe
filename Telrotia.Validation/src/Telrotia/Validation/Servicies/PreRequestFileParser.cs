/*
 * Declares a delegate type whose instances produce a PrintRequestFileParser.
 */
using TELROTIA.Validation.Servicies;

namespace Telrotia.Validation.Servicies {
    public delegate PrintRequestFileParser CreatePrintRequestFileParser();
}
