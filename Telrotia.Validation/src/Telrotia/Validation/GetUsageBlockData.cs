/*
 * Works out where a tag's usage block starts and how long it is, placing it right after the
 * validation block. It first runs a GetValidationBlockData with the same format to get that
 * block's address and byte length. It then adds the validation length, converted to a block count
 * by TagData, to the validation address. The usage length is looked up from the first format byte.
 * Any failure sets address and length to -1.
 */
using System;
namespace Telrotia.Validation {
    public class GetUsageBlockData : TagValidationOperation {
        private int m_address = 0;
        private int m_length = 0;
        private byte[] m_format;

        public GetUsageBlockData() {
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
            return typeof(GetUsageBlockData).FullName;
        }


        public override TagException.ErrorCode execute(ref Tag tag) {
            return executeOffLine(ref tag);
        }
        public override TagException.ErrorCode executeOffLine(ref Tag tag) {
            Logger.TheLogger.LogWriteLine("GetUsageBlockData::executeOffLine("+"){");
            int valBlockAddress = -1;
            int valBlockLength = -1;
            // The validation lookup must run first because its address and length are the base for
            // the usage block; they are read back even on failure but used only when it returns
            // NoError.
            GetValidationBlockData getValidationBlockData = new GetValidationBlockData();
            getValidationBlockData.format = format;
            TagException.ErrorCode ret = getValidationBlockData.execute(ref tag);
            valBlockAddress = getValidationBlockData.address;
            valBlockLength = getValidationBlockData.length;
            if(ret == TagException.ErrorCode.NoError) {

                // The first format byte is the type passed to TagData.GetUsageDataLength; a
                // negative length from it is reported as InvalidTagFormat instead of being stored.
                int type = format[0];

                int usageDataLength = TagData.GetUsageDataLength(type);
                if(usageDataLength >= 0) {
                    //取得対象の Validation のアドレスから取得対象の Usage のブロックの開始アドレスを取得する。
                    address = valBlockAddress + TagData.ConvertByteToBlockCount(valBlockLength);
                    length = usageDataLength;
                } else {
                    address = -1;
                    length = -1;
                    ret = TagException.ErrorCode.InvalidTagFormat;
                }
            } else {
                // A failed validation lookup passes its own error code through unchanged, with -1
                // marking address and length as unset.
                address = -1;
                length = -1;
            }
            Logger.TheLogger.LogWriteLine("   format" + BitConverter.ToString(format));
            Logger.TheLogger.LogWriteLine("   address = " + address.ToString());
            Logger.TheLogger.LogWriteLine("   length = " + length.ToString());
            Logger.TheLogger.LogWriteLine("   errorCode = " + ret.ToString());
            Logger.TheLogger.LogWriteLine("}");
            return ret;
        }
	}
}
