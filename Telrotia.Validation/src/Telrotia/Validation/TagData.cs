namespace Telrotia.Validation {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    // タグのメモリ配置（1ブロック = 4バイト。アドレスはブロック単位、長さはバイト単位、数値はリトルエンディアン）:
    //   UDIブロック            ブロック0から8バイト: タグ固有のID（UdiString）
    //   フォーマットブロック     ブロック2から4バイト: [0] タグ種別 [1] バリデーションブロックのアドレス [2] その長さ [3] 未使用
    //   バリデーションブロック   format[1]から format[2]バイト: 消耗品の鍵（AddTagのユーザーID、DBのencryptionKey）で
    //                          TeaEncryptorにより暗号化した36バイト:
    //                          ConsumableModel int, MaterialId 8文字(ASCII), MaximumMaterial1 float, MaximumMaterial2 float,
    //                          MaximumUsage int, ExpirationDate int（1970年からの秒、UTC）, MaterialColor1 int, MaterialColor2 int
    //   使用量ブロック           バリデーションブロックの次のブロック境界から GetUsageDataLength(種別)バイト（暗号化なし）:
    //                          FirstUsageDate int（1970年からの秒、UTC）, CurrentUsage int, CurrentMaterial1 float,
    //                          種別2ではさらに CurrentMaterial2 float
    //   タグ種別: 1 = 材料1つ、2 = 材料2つ。それ以外は不正なフォーマットです。
    internal sealed class TagData {
        public const int BlockSize = 4;
        public const int UdiBlockAddress = 0;
        public const int UdiBlockLength = 8;
        public const int FormatBlockLength = 4;
        private const int ValidationDataLength = 36;
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // 追加されたタグ
        internal static readonly List<TagData> tags = new List<TagData>();

        public string IdString;
        public string UdiString;
        public int ConsumableModel;
        public int ConsumableType;
        public string MaterialId;
        public float MaximumMaterial1;
        public float MaximumMaterial2;
        public int MaximumUsage;
        public DateTime ExpirationDate;
        public DateTime FirstUsageDate;
        public string UserId;
        public float CurrentMaterial1;
        public float CurrentMaterial2;
        public int MaterialColor1;
        public int MaterialColor2;
        public int CurrentUsage;

        /// <summary>タグのメモリを解読してタグ一覧に追加します（同じ名前のタグは置き換えます）。</summary>
        /// <exception cref="TagException">フォーマットまたはデータが不正な場合（InvalidTagFormat）</exception>
        public static TagData AddTag(string id, byte[] udi, byte[] format, byte[] rawData, string key) {
            int usageLength = (format == null || format.Length < FormatBlockLength) ? -1 : GetUsageDataLength(format[0]);
            int validationLength = usageLength < 0 ? 0 : format[2];
            int usageOffset = ConvertBlockToByteCount(ConvertByteToBlockCount(validationLength));
            byte[] validation = null;
            if(usageLength >= 0 && rawData != null && rawData.Length >= usageOffset + usageLength) {
                try {
                    validation = new TeaEncryptor(key).Decrypt(ValidationCache.SubArray(rawData, 0, validationLength));
                } catch(ArgumentException) {
                } catch(OverflowException) {
                }
            }
            if(validation == null || validation.Length != ValidationDataLength) {
                throw new TagException(TagException.ErrorCode.InvalidTagFormat, 0, "The tag's data do not match its format");
            }

            BinaryReader v = new BinaryReader(new MemoryStream(validation));
            BinaryReader u = new BinaryReader(new MemoryStream(rawData, usageOffset, usageLength));
            TagData tag = new TagData {
                IdString = id,
                UdiString = udi == null ? "" : BitConverter.ToString(udi),
                ConsumableType = format[0],
                UserId = key,
                ConsumableModel = v.ReadInt32(),
                MaterialId = Encoding.ASCII.GetString(v.ReadBytes(8)).TrimEnd('\0'),
                MaximumMaterial1 = v.ReadSingle(),
                MaximumMaterial2 = v.ReadSingle(),
                MaximumUsage = v.ReadInt32(),
                ExpirationDate = Epoch.AddSeconds(v.ReadInt32()),
                MaterialColor1 = v.ReadInt32(),
                MaterialColor2 = v.ReadInt32(),
                FirstUsageDate = Epoch.AddSeconds(u.ReadInt32()),
                CurrentUsage = u.ReadInt32(),
                CurrentMaterial1 = u.ReadSingle(),
                CurrentMaterial2 = format[0] == 2 ? u.ReadSingle() : 0
            };
            lock(tags) {
                tags.RemoveAll(t => t.IdString == id);
                tags.Add(tag);
            }
            return tag;
        }

        /// <summary>タグのメモリの形に戻します：暗号化したバリデーションブロックをブロック境界まで埋め、使用量ブロックを続けます。</summary>
        /// <param name="withUsage">falseならバリデーションブロックだけを返します</param>
        /// <param name="validationLength">暗号化したバリデーションブロックの長さ（フォーマットブロックの[2]）</param>
        public byte[] ToRawData(string key, bool withUsage, out int validationLength) {
            MemoryStream plain = new MemoryStream();
            BinaryWriter v = new BinaryWriter(plain);
            v.Write(ConsumableModel);
            v.Write(Encoding.ASCII.GetBytes((MaterialId ?? "").PadRight(8, '\0').Substring(0, 8)));
            v.Write(MaximumMaterial1);
            v.Write(MaximumMaterial2);
            v.Write(MaximumUsage);
            v.Write((int)(ExpirationDate - Epoch).TotalSeconds);
            v.Write(MaterialColor1);
            v.Write(MaterialColor2);
            byte[] validation = new TeaEncryptor(key).Encrypt(plain.ToArray());
            validationLength = validation.Length;

            MemoryStream raw = new MemoryStream();
            raw.Write(validation, 0, validation.Length);
            raw.SetLength(ConvertBlockToByteCount(ConvertByteToBlockCount(validation.Length)));
            raw.Position = raw.Length;
            if(withUsage) {
                BinaryWriter u = new BinaryWriter(raw);
                u.Write((int)(FirstUsageDate - Epoch).TotalSeconds);
                u.Write(CurrentUsage);
                u.Write(CurrentMaterial1);
                if(ConsumableType == 2) {
                    u.Write(CurrentMaterial2);
                }
            }
            return raw.ToArray();
        }

        public static int GetTagCount() {
            lock(tags) {
                return tags.Count;
            }
        }

        public static void ClearTags() {
            lock(tags) {
                tags.Clear();
            }
        }

        // タグ種別の使用量ブロックの長さ（バイト）。不明な種別は-1
        public static int GetUsageDataLength(int type) {
            return type == 1 ? 12 : type == 2 ? 16 : -1;
        }

        public static int ConvertByteToBlockCount(int bytes) {
            return (bytes + BlockSize - 1) / BlockSize;
        }

        public static int ConvertBlockToByteCount(int blocks) {
            return blocks * BlockSize;
        }
    }

    /// <summary>UDIブロックのアドレスと長さを求める操作です。</summary>
    public class GetUdiBlockData : TagValidationOperation {
        private int m_address = -1;
        private int m_length = -1;

        public override string className() {
            return typeof(GetUdiBlockData).FullName;
        }

        public override TagException.ErrorCode execute(ref Tag tag) {
            return executeOffLine(ref tag);
        }

        public override TagException.ErrorCode executeOffLine(ref Tag tag) {
            m_address = TagData.UdiBlockAddress;
            m_length = TagData.UdiBlockLength;
            return TagException.ErrorCode.NoError;
        }

        // UDIブロックのアドレス
        public int GetAddress() {
            return m_address;
        }

        // UDIブロックの長さ
        public int GetLength() {
            return m_length;
        }
    }

    /// <summary>フォーマットブロックの長さを求める操作です。</summary>
    public class GetFormatBlockData : TagValidationOperation {
        public int length { get; set; }

        public override string className() {
            return typeof(GetFormatBlockData).FullName;
        }

        public override TagException.ErrorCode execute(ref Tag tag) {
            return executeOffLine(ref tag);
        }

        public override TagException.ErrorCode executeOffLine(ref Tag tag) {
            length = TagData.FormatBlockLength;
            return TagException.ErrorCode.NoError;
        }
    }

    /// <summary>フォーマットからバリデーションブロックのアドレスと長さを求める操作です。</summary>
    public class GetValidationBlockData : TagValidationOperation {
        public byte[] format { get; set; }
        public int address { get; set; }
        public int length { get; set; }

        public override string className() {
            return typeof(GetValidationBlockData).FullName;
        }

        public override TagException.ErrorCode execute(ref Tag tag) {
            return executeOffLine(ref tag);
        }

        public override TagException.ErrorCode executeOffLine(ref Tag tag) {
            if(format == null || format.Length < TagData.FormatBlockLength) {
                address = -1;
                length = -1;
                return TagException.ErrorCode.InvalidTagFormat;
            }
            address = format[1];
            length = format[2];
            return TagException.ErrorCode.NoError;
        }
    }
}
