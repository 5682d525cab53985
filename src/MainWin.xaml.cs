/*
 * Runs a conversion through one of two converters, picked by SettingInfo.IsFox, after a login
 * dialog, and shows its progress and a per-table log grid. Converter code calls the static helpers
 * to update the UI. Each helper queues its work on the application dispatcher at Background
 * priority and finds the window through Application.Current.MainWindow. State is 0 while idle and
 * 1 while running. The Start/Cancel action flips it, and Completed sets it back to 0 so that the
 * same action becomes Restart.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows.Input;
using Microsoft.Win32;

namespace ConvR08 {
	public partial class MainWin {
		/// <summary>
		/// Backs the log grid; rows take values in the column order TableName, State, Descript,
		/// Message.
		/// </summary>
		DataTable tblAction = new DataTable( "Log" );
		DbConverter dbconvert = new DbConverter();
		DBFConvert dbfconvert = new DBFConvert();
		int State = 0;

		public MainWin()
		{
			InitializeComponent();
			tblAction.Columns.Add( "TableName" );
			tblAction.Columns.Add( "State" );
			tblAction.Columns.Add( "Descript" );
			tblAction.Columns.Add( "Message" );
			lst.ItemsSource = tblAction.DefaultView;
		}

		private void Window_Loaded( object sender, System.Windows.RoutedEventArgs e )
		{
			var login = new Login();
			// Only an explicit false result closes the window; otherwise the options load and the
			// chosen converter is initialised.
			if ( login.ShowDialog() == false ) {
				Close();
				return;
			}
			OptionInfo.Load();
			if ( SettingInfo.IsFox )
				dbfconvert.Init();
			else
				dbconvert.Init();
		}

		protected override void OnClosing( System.ComponentModel.CancelEventArgs e )
		{
			if ( SettingInfo.IsFox )
				dbfconvert.Stop();
			else
				dbconvert.Stop();
			base.OnClosing( e );
		}
		public static int ErrorCount = 0;
		public static void AddAction( params string[] values )
		{
			try {
				System.Windows.Application.Current.Dispatcher.BeginInvoke(
					new Action( () => {
						var win = System.Windows.Application.Current.MainWindow as MainWin;
						// Values fill the columns by position. This runs later on the dispatcher,
						// so the surrounding try only covers the queuing.
						win.tblAction.Rows.Add( values );
						win.tblAction.AcceptChanges();
						// Selects and scrolls to the newest row so that the latest entry stays in
						// view.
						win.lst.SelectedIndex = win.lst.Items.Count - 1;
						win.lst.ScrollIntoView( win.lst.SelectedItem );
					} ),
					System.Windows.Threading.DispatcherPriority.Background );
			} catch ( Exception ) { }
		}

		public static void SetReady()
		{
			try {
				System.Windows.Application.Current.Dispatcher.BeginInvoke( new Action( () => {
					var win = System.Windows.Application.Current.MainWindow as MainWin;
					win.txtAction.Visibility = System.Windows.Visibility.Visible;
					win.mnuAction.IsEnabled = true;
					win.msg.Text = "Ready";
				} ), System.Windows.Threading.DispatcherPriority.Background );
			} catch ( Exception ) { }
		}

		public static void SetMessage( string text )
		{
			try {
				System.Windows.Application.Current.Dispatcher.BeginInvoke(
					new Action( () => {
						var win = System.Windows.Application.Current.MainWindow as MainWin;
						win.msg.Text = text;
					} ),
					System.Windows.Threading.DispatcherPriority.Background );
			} catch ( Exception ) { }
		}

		public static void SetTableCount( int count )
		{
			try {
				System.Windows.Application.Current.Dispatcher.BeginInvoke(
					new Action( () => {
						var win = System.Windows.Application.Current.MainWindow as MainWin;
						win.bar.Maximum = count;
						// A zero count shows 100% at once, since there is nothing to convert.
						if ( win.bar.Maximum == 0 )
							win.percent.Content = "100%";
						else
							win.percent.Content = "0%";
					} ),
					System.Windows.Threading.DispatcherPriority.Background );
			} catch ( Exception ) { }
		}

		public static void SetValue( int num )
		{
			try {
				System.Windows.Application.Current.Dispatcher.BeginInvoke(
					new Action( () => {
						var win = System.Windows.Application.Current.MainWindow as MainWin;
						win.bar.Value = num;
						// Example: with Maximum 20, num 5 gives 5 / 20.0 * 100 = 25 and shows
						// "25.0%". Reaching Maximum shows "100%", and a zero Maximum with any
						// other num leaves the label unchanged.
						if ( num == win.bar.Maximum )
							win.percent.Content = "100%";
						else if ( win.bar.Maximum != 0 )
							win.percent.Content = string.Format( "{0:##0.0#}%", ( num / win.bar.Maximum ) * 100 );
					} ),
					System.Windows.Threading.DispatcherPriority.Background );
			} catch ( Exception ) { }
		}

		public static void Completed( int error )
		{
			try {
				System.Windows.Application.Current.Dispatcher.BeginInvoke( new Action( () => {
					var win = System.Windows.Application.Current.MainWindow as MainWin;
					win.State = 0;
					MainWin.SetMessage( "Completed" );
					// Example: 1 gives "1 error" and 3 gives "3 errors"; 0 leaves the error label
					// as it was.
					if ( error > 0 ) {
						if ( error == 1 )
							win.txtError.Text = string.Format( "{0} error", error );
						else
							win.txtError.Text = string.Format( "{0} errors", error );
						win.txtError.Visibility = System.Windows.Visibility.Visible;
					}
					AddAction( "", "", "", "          ================= Completed =================" );
					win.txtAction.Text = "Restart";
					win.mnuAction.Header = "Restart";
					win.txtLog.Visibility = System.Windows.Visibility.Visible;
					win.mnuLog.IsEnabled = true;
				} ), System.Windows.Threading.DispatcherPriority.Background );
			} catch ( Exception ) { }
		}

		private void btnCancel_Click( object sender, System.Windows.RoutedEventArgs e )
		{
		}

		private void cancel_MouseLeftButtonDown( object sender, MouseButtonEventArgs e )
		{
			switch ( State ) {
				case 0:
					// Keeps only the first log row. Its values are copied into a new row before
					// Clear removes the original. The filter is then reset so that all rows show.
					if ( tblAction.Rows.Count > 1 ) {
						var row = tblAction.NewRow();
						row.ItemArray = tblAction.Rows[0].ItemArray;
						tblAction.Rows.Clear();
						tblAction.Rows.Add( row );
						tblAction.DefaultView.RowFilter = "";
					}
					if ( SettingInfo.IsFox )
						dbfconvert.Start();
					else
						dbconvert.Start();
					// State changes only after Start returns, so the next click reaches the cancel
					// branch.
					State = 1;
					txtAction.Text = "Cancel";
					mnuAction.Header = "Cancel";
					txtLog.Visibility = System.Windows.Visibility.Collapsed;
					mnuLog.IsEnabled = false;
					break;
				case 1:
					// Cancelling stops the converter and re-enables saving the log without going
					// through Completed.
					if ( SettingInfo.IsFox )
						dbfconvert.Stop();
					else
						dbconvert.Stop();
					State = 0;
					MainWin.SetMessage( "User canceled" );
					txtAction.Text = "Start";
					mnuAction.Header = "Start";
					txtLog.Visibility = System.Windows.Visibility.Visible;
					mnuLog.IsEnabled = true;
					break;
				default:
					break;
			}
		}

		private void log_MouseLeftButtonDown( object sender, MouseButtonEventArgs e )
		{
			var dlg = new SaveFileDialog();
			dlg.Filter = "Xml|*.Xml";
			if ( !dlg.ShowDialog().GetValueOrDefault() )
				return;
			// Only rows whose State is not 'OK' are saved, and the grid stays filtered the same
			// way afterwards.
			tblAction.DefaultView.RowFilter = "State <> 'OK'";
			tblAction.DefaultView.ToTable().WriteXml( dlg.FileName );
		}

		private void mnuExit_Click( object sender, System.Windows.RoutedEventArgs e )
		{
			Close();
		}

		private void mnuOption_Click( object sender, System.Windows.RoutedEventArgs e )
		{
			var opt = new Option();
			opt.ShowDialog();
		}

		private void mnuAction_Click( object sender, System.Windows.RoutedEventArgs e )
		{
			cancel_MouseLeftButtonDown( txtAction, null );
		}

		private void mnuLog_Click( object sender, System.Windows.RoutedEventArgs e )
		{
			log_MouseLeftButtonDown( txtLog, null );
		}

		private void error_MouseLeftButtonDown( object sender, System.Windows.RoutedEventArgs e )
		{
			// Tag "1" switches the grid to non-OK rows and "2" switches it back to all rows; any
			// other tag does nothing.
			switch ( txtError.Tag.ToString() ) {
				case "1":
					txtError.Tag = "2";
					tblAction.DefaultView.RowFilter = "State <> 'OK'";
					break;
				case "2":
					txtError.Tag = "1";
					tblAction.DefaultView.RowFilter = "";
					break;
				default:
					break;
			}
		}

		public static void WriteLog( string filename, string text )
		{
			try {
				// Only the base name is kept, so "C:\data\CUST.dbf" becomes "<startup
				// folder>\log\CUST.log". An existing file is overwritten, and any failure is
				// ignored.
				filename = Path.GetFileNameWithoutExtension( filename );
				filename = Path.Combine( App.Path, string.Format( @"log\{0}.log", filename.Trim() ) );
				var logpath = Path.GetDirectoryName( filename );
				if ( !Directory.Exists( logpath ) )
					Directory.CreateDirectory( logpath );
				File.WriteAllText( filename, text );
			} catch ( Exception ) {
			}
		}

		public static void WriteLog( string filename, DataTable tbl )
		{
			try {
				filename = Path.GetFileNameWithoutExtension( filename );
				filename = Path.Combine( App.Path, string.Format( @"log\{0}.log", filename.Trim() ) );
				var logpath = Path.GetDirectoryName( filename );
				if ( !Directory.Exists( logpath ) )
					Directory.CreateDirectory( logpath );
				// The old file is deleted first, so an empty table leaves no log file at all.
				if ( File.Exists( filename ) )
					File.Delete( filename );
				if ( tbl.Rows.Count > 0 )
					tbl.WriteXml( filename );
			} catch ( Exception ) {
			}
		}
	}
}
