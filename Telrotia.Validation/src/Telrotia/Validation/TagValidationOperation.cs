namespace Telrotia.Validation {
    using System;

    /// <summary>ホストから渡されるタグのハンドルです（メンバーは使われません）。</summary>
    public struct Tag {
    }

    /// <summary>タグの検証操作で起きたエラーです。</summary>
    public class TagException : Exception {
        public enum ErrorCode {
            None = 0,
            NoError = None,
            InvalidTagFormat,
            InvalidTime,
            NoServerConnection,
            OfflineExpired,
            Unknown
        }

        public TagException(ErrorCode error, int remoteError, string message) : base(message) {
            Error = error;
            RemoteError = remoteError;
        }

        public ErrorCode Error { get; private set; }

        // サーバーが返したエラーコード（0 = サーバーのエラーではない）
        public int RemoteError { get; private set; }
    }

    /// <summary>タグの検証操作の基底クラスです。記録された操作はシリアル化した形で保存され、再実行されます。</summary>
    public abstract class TagValidationOperation {
        public abstract string className();

        public virtual string serialize() {
            throw new NotSupportedException();
        }

        public virtual TagValidationOperation deserialize(string data) {
            throw new NotSupportedException();
        }

        public abstract TagException.ErrorCode execute(ref Tag tag);

        public virtual TagException.ErrorCode executeOnLine(ref Tag tag) {
            throw new NotSupportedException();
        }

        public abstract TagException.ErrorCode executeOffLine(ref Tag tag);

        // 操作が完了したとみなせる戻り値かを返します
        public virtual bool retCodeIsOk(TagException.ErrorCode code) {
            return code == TagException.ErrorCode.NoError;
        }

        // サーバーを呼び出します。サーバーのerrorCode、WebExceptionとSoapExceptionをErrorCodeに変換します。
        protected TagException.ErrorCode callServer(Action call) {
            Logger.TheLogger.LogWriteLine("[" + className() + "]:");
            try {
                call();
                return TagException.ErrorCode.NoError;
            } catch(TagException e) {
                Logger.TheLogger.LogWriteLine(string.Format("	FAILED.  [TagException]:{0} , {1} , {2}", e.Message, e.Error, e.RemoteError));
                return e.Error;
            } catch(System.Net.WebException e) {
                Logger.TheLogger.LogWriteLine(string.Format("	FAILED.  [WebException]:{0}", e.Message));
                return TagException.ErrorCode.NoServerConnection;
            } catch(System.Web.Services.Protocols.SoapException e) {
                // 署名のない応答などはSignatureValidationFilterが拒みます
                Logger.TheLogger.LogWriteLine(string.Format("	FAILED.  [SoapException]:{0}", e.Message));
                return TagException.ErrorCode.InvalidTime;
            }
        }

        // サーバーの応答のerrorCodeが0でなければTagExceptionを投げます
        protected static void checkRemoteError(short errorCode, string errorText) {
            if(errorCode != 0) {
                throw new TagException(TagException.ErrorCode.Unknown, errorCode, errorText);
            }
        }
    }

    /// <summary>クラス名とシリアル化されたデータから操作を作ります（記録された操作の再実行用）。</summary>
    public class TagValidationOperationFactory {
        private static readonly TagValidationOperationFactory factory = new TagValidationOperationFactory();

        public static TagValidationOperationFactory Factory {
            get { return factory; }
        }

        public TagValidationOperation createClass(string className, string data) {
            TagValidationOperation operation = (TagValidationOperation)Activator.CreateInstance(Type.GetType(className, true));
            return operation.deserialize(data);
        }
    }
}
