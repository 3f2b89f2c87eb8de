using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using Telnovik.Reporting;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Telnovik.Utils
{
    public interface INamedItem
    {
        string Name { get; }
    }
    public enum AgeKind
    {
        Generic,
        FullAge,
        Anticipate
    }
}

namespace ReportInputSystem{
  public class ReportLine{
    public string text{get;set;}
  }
  enum pgmode{
    normal = 0,
    master = 782549
  }
}

namespace Telnovik.Utils.IO
{
    public enum CSVColumnEnclosingMode
    {
        Auto,
        Always,
        None
    }

    public enum HorizontalAlignment
    {
        Left,
        Right
    }
}

namespace ReportInputSystem{
[Serializable()]
public class Settings
{
	private string _gakusekino;
	private  string _gakuseiname;
	private const string  _masterpass="MASTER_PASSWORD_PLACEHOLDER";
	public string GakusekiNo
	{
		get { return _gakusekino; }
		set {
			_gakusekino = value;
		}
	}
	public string GakuseiName
	{
		get { return _gakuseiname; }
		set {
			_gakuseiname = value;
		}
	}
	public string MasterPassword
	{
		get { return _masterpass; }
	}
	
	[NonSerialized()] private static Settings _instance;
	
	/// <summary>
	/// Both strings start empty rather than null, so a freshly created instance still writes
	/// GakusekiNo and GakuseiName elements when saved, since XmlSerializer omits null strings;
	/// MasterPassword has no setter, so XmlSerializer neither writes nor reads it.
	/// </summary>
	public Settings()
	{
	  	_gakusekino="";
	  	_gakuseiname="";
	}
	
	/// <summary>
	/// Instance is the single shared object that LoadFromXmlFile replaces and SaveToXmlFile writes
	/// out; the first read with nothing assigned creates an empty Settings, so it never returns
	/// null unless null is assigned through the setter.
	/// </summary>
	[XmlIgnore]
	public static Settings Instance
	{
		get
		{
			if( _instance == null ) _instance = new Settings();
			return _instance;
		}
		set{ _instance = value; }
	}
	
	public static void LoadFromXmlFile()
	{
		string settingPath = GetSettingPath();
		// With no settings file yet, Instance is left exactly as it was, so the defaults or
		// earlier values stay in use.
		if(!File.Exists(settingPath)) return;
		
		using (StreamReader stream = new StreamReader( settingPath , new UTF8Encoding(false)))
		{
			XmlSerializer serializer =
				new XmlSerializer( typeof(Settings) );
		
			// A document carrying a DTD makes the reader throw instead of processing it, and with
			// no resolver no outside resource is fetched while reading.
			XmlReader reader = XmlReader.Create( stream ,
				new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null } );
			Object obj = serializer.Deserialize( reader );
		
			stream.Close();
		
			// Instance is swapped for the newly read object, so any caller still holding the
			// previous Settings object keeps the old values.
			Settings.Instance = ( Settings ) obj;
		}
	}
	
	public static void SaveToXmlFile()
	{
		string settingPath = GetSettingPath();
		// StreamWriter replaces any existing file and writes UTF-8 without a byte order mark,
		// matching the UTF8Encoding(false) reader used when loading.
		using (StreamWriter outputfile = new StreamWriter(settingPath))
		{
			XmlSerializer serializer =
				new XmlSerializer( typeof(Settings) );
			
			serializer.Serialize( outputfile , Settings.Instance );
		}
	}
	
	private static string GetSettingPath()
	{
		// The file sits beside the executing assembly and is named after the product, e.g. an
		// assembly in C:\App with product name Foo gives C:\App\Foo.config.
		string settingPath = System.IO.Path.GetDirectoryName(
			System.Reflection.Assembly.GetExecutingAssembly().Location)
			+ "\\"
			+ Application.ProductName
			+ ".config";
		
		return settingPath;
	}
}
}
namespace Telnovik.Reporting{
	using System;
	
	/// <summary>
	/// Pdf図形.
	/// </summary>
	[Flags]
	public enum PdfDrawing
	{
		/// <summary>
		/// 図形を出力しない.
		/// </summary>
		None = 0,

		/// <summary>
		/// スラッシュ.
		/// </summary>
		SlashLine = 0x01,

		/// <summary>
		/// バックスラッシュ.
		/// </summary>
		BackwardLine = 0x02,

		/// <summary>
		/// 上部ボーダー.
		/// </summary>
		BorderTop = 0x04,

		/// <summary>
		/// 右側ボーダー.
		/// </summary>
		BorderRight = 0x08,

		/// <summary>
		/// 下部ボーダー.
		/// </summary>
		BorderBottom = 0x10,

		/// <summary>
		/// 左側ボーダー.
		/// </summary>
		BorderLeft = 0x20,

		/// <summary>
		/// 全てのボーダー.
		/// </summary>
		BorderAll = BorderTop | BorderRight | BorderBottom | BorderLeft,

		/// <summary>
		/// 楕円.
		/// </summary>
		Ellipse = 0x40,

		/// <summary>
		/// 用紙の左右に波線.
		/// </summary>
		HorizontalSeparator = 0x80,

		/// <summary>
		/// 用紙の上下に波線.
		/// </summary>
		VerticalSeparator = 0x100,
	}

	/// <summary>
	/// Pdf帳票のデータバインドに使用できるインターフェースを提供します.
	/// </summary>
	/// <remarks>
	/// Pdf帳票の各項目に割り当てられたデータバインドで実装する式を系内で定義します.
	/// データバインドにて使用できるメンバを系内で関連付けます.
	/// </remarks>
	public interface IPdfReportingContext
	{
		/// <summary>
		/// ページ数を取得又は設定します.
		/// </summary>
		int PageNumber
		{
			get;
			set;
		}
		
		/// <summary>
		/// 総ページ数を取得又は設定します.
		/// </summary>
		int TotalPages
		{
			get;
			set;
		}
	}

	/// <summary>
	/// レポート関連処理のインターフェースを提供します.
	/// </summary>
	public interface IReportController
	{
		/// <summary>
		/// モデルのバインド中に発生したエラーメッセージを追加します.
		/// </summary>
		/// <param name="key">エラーに関連付けられているモデルのキー.</param>
		/// <param name="exception">モデルのバインド中に発生した例外.</param>
		void AddModelError(string key, Exception exception);

		/// <summary>
		/// モデルのバインド中に発生したエラーメッセージを追加します.
		/// </summary>
		/// <param name="key">エラーに関連付けられているモデルのキー.</param>
		/// <param name="errorMessage">発生したエラーのメッセージ.</param>
		void AddModelError(string key, string errorMessage);

		/// <summary>
		/// 指定されたモデルから、Releation Type名を決定し、モデルにリクエスト値をバインドします.
		/// </summary>
		/// <typeparam name="TModel">モデルのクラス.</typeparam>
		/// <param name="model">リクエスト値のバインド先であるモデル.</param>
		bool TryUpdateModel<TModel>(TModel model)
			where TModel : class;

		/// <summary>
		/// 指定されたモデルと名前付けの書式から、キー名を決定し、モデルにリクエスト値をバインドします.
		/// </summary>
		/// <typeparam name="TModel">モデルのクラス.</typeparam>
		/// <param name="model">リクエスト値のバインド先であるモデル.</param>
		/// <param name="prefix">名前付けの書式.</param>
		bool TryUpdateModel<TModel>(TModel model, string prefix)
			where TModel : class;
	}
}
namespace ReportInputSystem{
	/// <summary>
	/// Carries the values for one report page set; the constructor gives reportline an empty list
	/// so callers can add lines without a null check.
	/// </summary>
	class ReportOutputData : IPdfReportingContext{
		// コンストラクタ.
		public ReportOutputData()
		{
			reportline = new List<ReportLine>();
		}
		public int PageNumber { get; set; }
		public int TotalPages { get; set; }
		public int soumoji{get;set;}
		public string printDate{get;set;}
		public string pageno{get;set;}
		public string kamokuname{get;set;}
		public string setsudai{get;set;}
		public string gakusekino{get;set;}
		public string name{get;set;}
		public List<ReportLine> reportline{get;set;}
		public string schoolname{get;set;}
		public string sankobunken{get;set;}
	}
}
namespace ReportInputSystem
{
	/// <summary>
	/// Description of ScrollBarCustom.
	/// </summary>
	public class VScrollBarCustom : VScrollBar
	{
		#region Fields
		// メッセージ： スクロール
		private const int EM_LINESCROLL = 0xb6;
		// control： Control の値または参照
		private Control control;
		#endregion
		#region Properties

		// このスクロールバーに対象とするコントロール
		public Control TargetControl
		{
			// Must be set before the user scrolls, because every handled scroll type sends a
			// message to this control's handle.
			get { return this.control; }
			set { this.control = value; }
		}
		#endregion
		#region External functions
		/// <summary>
		/// Sends a window message to the handle passed as an int; here only EM_LINESCROLL is sent,
		/// with wParam 0 for no sideways scroll and lParam as the number of lines to move
		/// vertically, negative meaning up.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "SendMessageA")]
		internal static extern int SendMessage(int hwnd, int wMsg, int wParam,int lParam); // ウィンドウへのメッセージを送る : User32.dll
		#endregion
		#region Methods
		// スクロールイベント
		protected override void OnScroll(ScrollEventArgs e)
		{
			// nScrollAmount : スクロール量
			int nScrollAmount = 0;
			// nMinBound : 最小値
			int nMinBound = 1 + this.Maximum - this.LargeChange;

			// nMinBound is the largest value the thumb can reach, Maximum minus LargeChange plus
			// one; with Maximum 100 and LargeChange 10 it is 91.
			switch( e.Type )
			{
				case ScrollEventType.SmallDecrement :
				// Stops a line-up request once the bar is already at Minimum, so the target is not
				// scrolled past its top.
				if( e.OldValue > this.Minimum )
				{
					SendMessage( this.control.Handle.ToInt32(), EM_LINESCROLL, 0, -1 );
				}
				break;

				case ScrollEventType.SmallIncrement :

				// Stops a line-down request once the value has reached nMinBound, keeping the
				// target in step with the bar.
				if( e.OldValue < nMinBound )
				{
					SendMessage( this.control.Handle.ToInt32(), EM_LINESCROLL, 0, 1 );
				}
				break;

				case ScrollEventType.LargeDecrement :

				// A page-up moves by at most the current value; with OldValue 4 and LargeChange 10
				// the target moves 4 lines up instead of 10.
				if( e.OldValue < this.LargeChange )
				{
					nScrollAmount = e.OldValue;
				}
				else
				{
					nScrollAmount = this.LargeChange;
				}

				SendMessage( this.control.Handle.ToInt32(), EM_LINESCROLL, 0, nScrollAmount * -1 );
				break;

				case ScrollEventType.LargeIncrement :

				// A page-down moves by at most the distance left to nMinBound; with nMinBound 91,
				// OldValue 85 and LargeChange 10 the target moves 6 lines down.
				if( nMinBound - e.OldValue < this.LargeChange )
				{
					nScrollAmount = nMinBound - e.OldValue;
				}
				else
				{
					nScrollAmount = this.LargeChange;
				}

				SendMessage( this.control.Handle.ToInt32(), EM_LINESCROLL, 0, nScrollAmount );
				break;

				case ScrollEventType.ThumbTrack :

				// Dragging moves the target by the change in value, e.g. OldValue 20 to NewValue
				// 35 scrolls 15 lines down, and 35 back to 20 scrolls 15 up.
				nScrollAmount = e.NewValue - e.OldValue;
				SendMessage( this.control.Handle.ToInt32(), EM_LINESCROLL, 0, nScrollAmount );
				break;

				// Only these other scroll types reach base.OnScroll, which raises the Scroll
				// event; the cases above send their message without calling it, so Scroll handlers
				// do not see them.
				default: base.OnScroll( e ); break;
			}
		}
		#endregion
	}
}
