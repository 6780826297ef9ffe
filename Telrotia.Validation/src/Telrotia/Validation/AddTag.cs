using System;
using System.Runtime.InteropServices;
using System.Web.Services.Protocols;

namespace Telrotia.Validation
{
	/// <summary>運用タグを追加する操作の実装クラスです。</summary>
	internal sealed class AddTag :
		TagValidationOperation
	{
		private string tagName;				// タグ名
		private IntPtr udiBlock;			// UDI情報
		private IntPtr formatBlock;			// フォーマット情報
		private IntPtr validationBlock;		// バリデーション情報
		private string userId;				// ユーザーID
		private int tagIndex;				// 保存した情報の追加位置（クリアされた位置情報）

		/// <summary>運用タグを追加するクラスのインスタンスを初期化します。</summary>
		public AddTag()
		{
			// 特に処理はありません
		}

		/// <summary>運用タグを追加するクラスのタグ名を設定します。</summary>
		/// <param name="Value">運用タグを追加するクラスのタグ名</param>
		public void SetTagName(string Value)
		{
			tagName = Value;
		}

		/// <summary>運用タグを追加するクラスのタグ名を返します。</summary>
		/// <returns>運用タグを追加するクラスのタグ名</returns>
		public string GetTagName()
		{
			return tagName;
		}

		/// <summary>運用タグを追加するクラスのUDI情報を返します。</summary>
		/// <returns>運用タグを追加するクラスのUDI情報</returns>
		public IntPtr GetUdiBlock()
		{
			return udiBlock;
		}

		/// <summary>運用タグを追加するクラスのUDI情報を設定します。</summary>
		/// <param name="Value">運用タグを追加するクラスのUDI情報</param>
		public void SetUdiBlock(IntPtr Value)
		{
			udiBlock = Value;
		}

		/// <summary>運用タグを追加するクラスのフォーマット情報を返します。</summary>
		/// <returns>運用タグを追加するクラスのフォーマット情報</returns>
		public IntPtr GetFormatBlock()
		{
			return formatBlock;
		}

		/// <summary>運用タグを追加するクラスのフォーマット情報を設定します。</summary>
		/// <param name="Value">運用タグを追加するクラスのフォーマット情報</param>
		public void SetFormatBlock(IntPtr Value)
		{
			formatBlock = Value;
		}

		/// <summary>運用タグを追加するクラスのバリデーション情報を返します。</summary>
		/// <returns>運用タグを追加するクラスのバリデーション情報</returns>
		public IntPtr GetValidationBlock()
		{
			return validationBlock;
		}

		/// <summary>運用タグを追加するクラスのバリデーション情報を設定します。</summary>
		/// <param name="Value">運用タグを追加するクラスのバリデーション情報</param>
		public void SetValidationBlock(IntPtr Value)
		{
			validationBlock = Value;
		}

		/// <summary>運用タグを追加するクラスのユーザーIDを返します。</summary>
		/// <returns>運用タグを追加するクラスのユーザーID</returns>
		public string GetUserId()
		{
			return userId;
		}

		/// <summary>運用タグを追加するクラスのユーザーIDを設定します。</summary>
		/// <param name="Value">運用タグを追加するクラスのユーザーID</param>
		public void SetUserId(string Value)
		{
			userId = Value;
		}

		/// <summary>運用タグを追加するクラスの保存した情報の追加位置をを返します。</summary>
		/// <returns>運用タグを追加するクラスの保存した情報の追加位置</returns>
		public int GetTagIndex()
		{
			return tagIndex;
		}

		/// <summary>運用タグを追加するクラスの保存した情報の追加位置を設定します。</summary>
		/// <param name="Value">運用タグを追加するクラスの保存した情報の追加位置</param>
		public void SetTagIndex(int Value)
		{
			tagIndex = Value;
		}

		/// <summary>運用タグを追加する操作の実装クラスのクラス名文字列を返します。</summary>
		/// <returns>運用タグを追加する操作の実装クラスのクラス名文字列</returns>
		public override string className()
		{
			return typeof(AddTag).FullName;
		}
		
		// 運用タグを追加する操作の逆シリアル化メソッドです。
		// 未使用ですが、実装必須のため、残しています。
		public override TagValidationOperation deserialize(string data)
		{
			throw new NotSupportedException();
		}

		// 運用タグを追加する操作のシリアル化メソッドです。
		// 未使用ですが、実装必須のため、残しています。
		public override string serialize()
		{
			throw new NotSupportedException();
		}

		// バリデーションの実行を担うオペレータの実力を行います。
		public override TagException.ErrorCode execute(ref Tag tag)
		{
			return executeOffLine(ref tag);
		}

		// 運用タグを追加する操作の実行メソッドです（Webサービスモード向け）。
		// 未使用ですが、実装必須のため、残しています。
		public override TagException.ErrorCode executeOnLine(ref Tag tag)
		{
			throw new NotSupportedException();
		}

		/// <summary>運用タグを追加する操作の実行を行います（Windowsサービスモード向け）。</summary>
		/// <remarks>
		/// for OffLine version<br/>
		/// <list type="number">
		/// <item>UDI領域から機器IDを取得する。</item>
		/// <item>フォーマット領域のアドレス、長さ、タグ（バイナリ値）を取得する。</item>
		/// <item>バリデーション領域のタグ（バイナリ値）を取得する。</item>
		/// <item>取得したタグをタグ情報として保存する。</item>
		/// </list>
		/// <note>失敗時は、その時点でエラーを返す。</note>
		/// </remarks>
		/// <param name="tag">Tagオブジェクトを表現する参照</param>
		/// <returns>成功時はErrorCode.None、失敗時はその原因を表わすErrorCode値</returns>
		public override TagException.ErrorCode executeOffLine(ref Tag tag)
		{
			Logger.TheLogger.LogWriteLine("[AddTag]:");

			SetTagIndex(-1);
			TagData rTag;

			try
			{
				// ****************
				// UDI
				// ****************
				byte[] rUdiByteArray = null;
				if (GetUdiBlock() != IntPtr.Zero)
				{
					GetUdiBlockData rGetUdiBlockDataOperation = new GetUdiBlockData();
					TagException.ErrorCode rErrorCode = rGetUdiBlockDataOperation.execute(ref tag);
					if (rErrorCode != TagException.ErrorCode.None)
					{
						throw new ArgumentException("execute() returns ErrorCode other than None.");
					}
					// UDI領域から機器IDを取得する。
					rGetUdiBlockDataOperation.GetAddress();
					int rLength = rGetUdiBlockDataOperation.GetLength();
					rUdiByteArray = new byte[rLength];
					Marshal.Copy(GetUdiBlock(), rUdiByteArray, 0, rLength);

					Logger.TheLogger.LogWriteLine("	[UDI]:" + BitConverter.ToString(rUdiByteArray));
				}

				// ****************
				// FORMAT
				// ****************
				byte[] rFormatByteArray = null;
				if (GetFormatBlock() != IntPtr.Zero)
				{
					GetFormatBlockData rGetFormatBlockDataOperation = new GetFormatBlockData();
					TagException.ErrorCode rErrorCode = rGetFormatBlockDataOperation.execute(ref tag);
					if (rErrorCode != TagException.ErrorCode.None)
					{
						throw new ArgumentException("execute() returns ErrorCode other than None.");
					}
					int rLength = rGetFormatBlockDataOperation.length;
					// フォーマット領域のアドレス、長さ、タグ（バイナリ値）を取得する。
					rFormatByteArray = new byte[rLength];
					Marshal.Copy(GetFormatBlock(), rFormatByteArray, 0, rLength);

					Logger.TheLogger.LogWriteLine("	[FORMAT]:" + BitConverter.ToString(rFormatByteArray));
				}
				
				// ****************
				// VALIDATION
				// ****************
				byte[] rValidationByteArray = null;
				if ((GetValidationBlock() != IntPtr.Zero) && (rFormatByteArray != null))
				{
					// (NOTE)
					// バリデーションブロックの解釈は本来、フォーマットに従ってバリデーションブロックを切り出して
					// 使用するのが本来の形。（本来、フォーマットは毎回取得する必要はない。最初の一回のみで良い。）
					// しかし、今回は独自フォーマットであるため、フォーマットとバリデーションが
					// 紐ついている。そこで、フォーマットは毎回取得する必要がある。
					GetValidationAndUsageBlockData rGetValidationBlockDataOperation = new GetValidationAndUsageBlockData();
					rGetValidationBlockDataOperation.format = rFormatByteArray;
					TagException.ErrorCode rErrorCode = rGetValidationBlockDataOperation.execute(ref tag);
					if (rErrorCode != TagException.ErrorCode.None)
					{
						throw new ArgumentException("execute() returns ErrorCode other than None.");
					}
					int rLength = rGetValidationBlockDataOperation.length;
					// バリデーション領域のタグ（バイナリ値）を取得する。
					rValidationByteArray = new byte[rLength];
					Marshal.Copy(GetValidationBlock(), rValidationByteArray, 0, rLength);

					Logger.TheLogger.LogWriteLine("	[VALIDATION]:" + BitConverter.ToString(rValidationByteArray));
				}
				// オフラインで、使用できるのと同等の処理を行う。
				rTag = TagData.AddTag(GetTagName(), rUdiByteArray, rFormatByteArray, rValidationByteArray, GetUserId());
				SetTagIndex(TagData.GetTagCount() - 1);
				OfflineTracker.GetInstance().AddConsumable(GetTagName(), rUdiByteArray, rFormatByteArray, rValidationByteArray, GetUserId());

				Logger.TheLogger.LogWriteLine("	[ID_STRING]:" + rTag.IdString);
				Logger.TheLogger.LogWriteLine("	[UDI_STRING]:" + rTag.UdiString);
				Logger.TheLogger.LogWriteLine("	[CONSUMABLE_MODEL]:" + rTag.ConsumableModel.ToString());
				Logger.TheLogger.LogWriteLine("	[CONSUMABLE_TYPE]:" + rTag.ConsumableType.ToString());
				Logger.TheLogger.LogWriteLine("	[MATERIAL_ID]:" + rTag.MaterialId);
				Logger.TheLogger.LogWriteLine("	[MAX_MATERIAL1_AND_2]:" + rTag.MaximumMaterial1.ToString() + "	,	" + rTag.MaximumMaterial2.ToString());
				Logger.TheLogger.LogWriteLine("	[MAX_USAGE]:" + rTag.MaximumUsage.ToString());
				Logger.TheLogger.LogWriteLine("	[EXPIRATION_DATE]:" + rTag.ExpirationDate.ToString());
				Logger.TheLogger.LogWriteLine("	[FIRST_USAGE_DATE]:" + rTag.FirstUsageDate.ToString());
				Logger.TheLogger.LogWriteLine("	[USER_ID]:" + rTag.UserId);
				Logger.TheLogger.LogWriteLine("	[CURRENT_MATERIAL1_AND_2]:" + rTag.CurrentMaterial1.ToString() + "	,	" + rTag.CurrentMaterial2.ToString());
				Logger.TheLogger.LogWriteLine("	[MATERIAL_COLOR]:" + rTag.MaterialColor1.ToString() + "	,	" + rTag.MaterialColor2.ToString());
				Logger.TheLogger.LogWriteLine("	[CURRENT_USAGE]:" + rTag.CurrentUsage.ToString());

				return TagException.ErrorCode.None;
			}
			catch (TagException aTagException)
			{
				Logger.TheLogger.LogWriteLine(string.Format("	FAILED.  [TagException]:{0} , {1} , {2}",
				aTagException.Message, aTagException.Error, aTagException.RemoteError));
				return aTagException.Error;
			}
			catch (SoapException aSoapException)
			{
				Logger.TheLogger.LogWriteLine(string.Format("	FAILED.  [SoapException]:{0}", aSoapException == null ? "" : aSoapException.Message));
				return TagException.ErrorCode.InvalidTime;
			}
			catch (System.Net.WebException aWebException)
			{
				// サーバーに接続できない場合はここで例外が発生する可能性があります。
				Logger.TheLogger.LogWriteLine(string.Format("	FAILED.  [WebException]:{0}", aWebException.Message));
				return TagException.ErrorCode.NoServerConnection;
			}
			catch (Exception aOtherException)
			{
				Logger.TheLogger.LogWriteLine(string.Format("	FAILED.  [Exception]:{0} , {1}",
					aOtherException.GetType().ToString(), aOtherException.Message));
				return TagException.ErrorCode.Unknown;
			}
			finally
			{
				Logger.TheLogger.LogWriteLine("");
			}
		}
	}
}
