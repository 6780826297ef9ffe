/*
 * A PrintFileStatus subtype that only adds a "-RE" ReqExtension; TelrotiaPrintRequestFileParser
 * returns exactly one per file.
 */
using TELROTIA.Validation.Servicies;

namespace Telrotia.Validation.Servicies
{
    public class TelrotiaPrintFileStatus : PrintFileStatus
    {
        public TelrotiaPrintFileStatus() : base()
        {

        }

        public TelrotiaPrintFileStatus(PrintFileRequest req) : base(req)
        {

        }

        public override string ReqExtension => "-RE";
    }
}
