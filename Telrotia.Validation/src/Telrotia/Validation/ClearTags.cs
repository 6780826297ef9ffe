namespace Telrotia.Validation
{
	/// <summary>運用タグを削除する操作の実装クラスです。</summary>
	internal sealed class ClearTags : TagValidationOperation
	{
		public ClearTags()
		{
			//特に処理はありません
		}

		/// <summary>運用タグを削除する操作の実装クラスのクラス名文字列を返します。</summary>
		/// <returns>運用タグを削除する操作の実装クラスのクラス名文字列</returns>
		public override string className()
		{
			return typeof(ClearTags).FullName;
		}
		
		// 運用タグを削除する操作の逆シリアル化メソッドです。
		// 未使用ですが、実装必須のため、残しています。
		public override TagValidationOperation deserialize(string data)
		{
			throw new System.NotSupportedException();
		}

		// 運用タグを削除する操作のシリアル化メソッドです。
		// 未使用ですが、実装必須のため、残しています。
		public override string serialize()
		{
			throw new System.NotSupportedException();
		}

		// バリデーションの実行を担うオペレータの実力を行います。
		public override TagException.ErrorCode execute(ref Tag tag)
		{
			return executeOffLine(ref tag);
		}

		// 運用タグを削除する操作の実行メソッドです（Webサービスモード向け）。
		// 未使用ですが、実装必須のため、残しています。
		public override TagException.ErrorCode executeOnLine(ref Tag tag)
		{
			throw new System.NotSupportedException();
		}

		/// <summary>運用タグを削除する操作の実行を行います（Windowsサービスモード向け）。</summary>
		/// <param name="tag">Tagオブジェクトを表現する参照</param>
		/// <returns>成功時はErrorCode.None、失敗時はその原因を表わすErrorCode値</returns>
		public override TagException.ErrorCode executeOffLine(ref Tag tag)
		{
			TagData.ClearTags();
			return TagException.ErrorCode.None;
		}
	}
}
