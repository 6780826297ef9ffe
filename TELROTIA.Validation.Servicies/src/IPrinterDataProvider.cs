/*
 * Declares a source that supplies material names and printable file names as string lists.
 */
using System.Collections.Generic;
using System.Data.SqlClient;

namespace TELROTIA.Validation.Servicies
{
    public interface IPrinterDataProvider
    {
        List<string> GetMaterialNames();
        List<string> GetPrintableFiles();
    }
}
