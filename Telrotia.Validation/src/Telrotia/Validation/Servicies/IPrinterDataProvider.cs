/*
 * Declares a source returning printable files and material names as strings.
 */
using System.Collections.Generic;

namespace Telrotia.Validation.Servicies {
    public interface IPrinterDataProvider {
        List<string> GetPrintableFiles();
        List<string> GetMaterialNames();
    }
}
