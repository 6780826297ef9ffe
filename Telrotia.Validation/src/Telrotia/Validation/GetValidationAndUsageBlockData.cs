/*
 * Computes one span covering a tag's validation block and the usage block after it. It runs
 * GetValidationBlockData first, and GetUsageBlockData only if that succeeds, both with the same
 * format; GetUsageBlockData repeats the validation lookup internally. The span starts at the
 * validation address. Its length is the validation length converted to blocks and back to bytes,
 * plus the usage bytes. Any error gives -1 for both values.
 */
namespace Telrotia.Validation {
    public class GetValidationAndUsageBlockData : TagValidationOperation {
        private int m_address = 0;
        private int m_length = 0;
        private byte[] m_format;

        public GetValidationAndUsageBlockData() {
        }

        public int address {
            set { m_address = value; }
            get { return m_address; }
        }
        public int length {
            set { m_length = value; }
            get { return m_length; }
        }
        public byte[] format {
            set { m_format = value; }
            get { return m_format; }
        }


        public override string className() {
            return typeof(GetValidationAndUsageBlockData).FullName;
        }


        public override TagException.ErrorCode execute(ref Tag tag) {
            return executeOffLine(ref tag);
        }
        public override TagException.ErrorCode executeOffLine(ref Tag tag) {
            Logger.TheLogger.LogWriteLine("GetValidationAndUsageBlockData::executeOffLine(" + "){");
            GetValidationBlockData getValidationBlockData;
            TagException.ErrorCode ret;
            GetUsageBlockData getUsageBlockData;
            int valBlockLength = 0;
            int usageBlockLength = 0;
            getValidationBlockData = new GetValidationBlockData();
            getValidationBlockData.format = format;
            ret = getValidationBlockData.execute(ref tag);
            int valBlockAddress = getValidationBlockData.address;
            valBlockLength = getValidationBlockData.length;
            // The usage lookup runs only after a successful validation lookup, and its code
            // overwrites ret so that a failure in either step reaches the check below.
            if(ret == TagException.ErrorCode.NoError) {
                getUsageBlockData = new GetUsageBlockData();
                getUsageBlockData.format = format;
                ret = getUsageBlockData.execute(ref tag);
                usageBlockLength = getUsageBlockData.length;
            }
            if(ret == TagException.ErrorCode.NoError) {
                address = valBlockAddress;
                // The byte-to-block-to-byte round trip makes the validation part reach exactly
                // where GetUsageBlockData places the usage block; e.g. if 10 bytes gave 3 blocks
                // and 3 blocks gave 12 bytes, a usage length of 8 yields 20.
                length = TagData.ConvertBlockToByteCount(TagData.ConvertByteToBlockCount(valBlockLength)) + usageBlockLength;
            } else {
                address = -1;
                length = -1;
            }
            Logger.TheLogger.LogWriteLine("}");
            return ret;
        }
    }
}
