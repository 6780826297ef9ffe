/*
 * A PrintFileStatus subtype that only adds a "-DLP" ReqExtension; ExocadPrintRequestFileParser
 * creates one for each Procedure element.
 */
using TELROTIA.Validation.Servicies;

namespace Telrotia.Validation.Servicies
{
    public class ExocadPrintFileStatus : PrintFileStatus
    {
        public ExocadPrintFileStatus() : base()
        {

        }

        public ExocadPrintFileStatus(PrintFileRequest req) : base(req)
        {

        }
        public override string ReqExtension => "-DLP";
    }
}
