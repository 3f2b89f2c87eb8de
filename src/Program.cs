/*
 * Loads saved settings from the XML file, then runs the report input form.
 */
using System;
using System.Windows.Forms;

namespace ReportInputSystem
{
	static class Program
	{
		// アプリケーションのエントリポイント
		[STAThread]
		static void Main()
		{
			Settings.LoadFromXmlFile();
			Application.Run(new ReportInput());
		}
	}
}
