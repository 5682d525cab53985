/*
 * Starts the WPF application with the main window, after turning the first command-line argument
 * into the conversion option flags that the IsRun properties read back.
 */
using System;
using System.Windows;
using System.Windows.Forms;

namespace ConvR08 {
	class App : System.Windows.Application {
		public static string Path = System.Windows.Forms.Application.StartupPath;
		public static string[] _args = null;
		[STAThread]
		static void Main( string[] args )
		{
			// This runs before MainWin is created, so SettingInfo.ConvertOption already holds the
			// parsed flags when the window loads.
			App.Args = args;
			var app = new App();
			app.Run( new MainWin() );
		}

		public static string[] Args
		{
			get { return _args; }
			set {
				_args = value;
				if ( _args == null || _args.Length == 0 ) return;
				int op = 0;
				// A non-numeric first argument leaves op at 0, so "abc" sets ConvertOption to 0;
				// with no arguments it keeps its old value.
				int.TryParse( _args[0], out op );
				SettingInfo.ConvertOption = (ConvertOptions)op;
			}
		}

		public static bool IsRunAutoScript
		{
			get {
				return IsSet( ConvertOptions.Auto );
			}
		}

		public static bool IsRunDeleteScript
		{
			get {
				return true;
			}
		}

		public static bool IsRunProcScript
		{
			get {
				return IsSet( ConvertOptions.Custom );
			}
		}

		public static bool IsRunCustomScript
		{
			get {
				return IsSet( ConvertOptions.Custom );
			}
		}

		public static bool IsRunUpdateScript
		{
			get {
				return IsSet( ConvertOptions.Update );
			}
		}

		public static bool IsRunFinallyScript
		{
			get {
				return IsSet( ConvertOptions.Finally );
			}
		}

		public static bool IsSet( ConvertOptions flag )
		{
			// True only when every bit of flag is also set in ConvertOption.
			return ( SettingInfo.ConvertOption & flag ) == flag;
		}

		static string _dvcs = "";
		public static string Ma_dvcs
		{
			get {
				// The first non-empty value found is cached, so later changes to
				// OptionInfo.Ma_dvcs are not seen; an empty result is looked up again next time.
				if ( string.IsNullOrEmpty( _dvcs ) ) {
					if ( string.IsNullOrEmpty( OptionInfo.Ma_dvcs ) )
						_dvcs = Ult.DefaultDvcs;
					else {
						_dvcs = OptionInfo.Ma_dvcs;
					}
				}
				return _dvcs;
			}
		}
	}
}
