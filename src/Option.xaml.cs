/*
 * Edits the conversion options held in OptionInfo. Option_Loaded copies them into the controls,
 * and btnOK checks the unit code with Ult.IsDvcs before writing them back and saving. The
 * object-code box shows the full tooltip entry while unfocused and only its first character while
 * it is being edited. The Doi_tuong_gt property returns that first character.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace ConvR08 {
	public partial class Option {
		public Option()
		{
			InitializeComponent();
		}

		private void Option_Loaded( object sender, System.Windows.RoutedEventArgs e )
		{
			txtSysTable.Text = OptionInfo.SysTable;
			chkDel.IsChecked = OptionInfo.DeleteData;
			Doi_tuong_gt = OptionInfo.Doi_tuong_gt;
			// The delete box shows the stored value but cannot be changed, so OK writes that same
			// value back.
			chkDel.IsEnabled = false;
			// Outside Fox mode, a single unit in Ult.DvcsList is filled in and locked.
			if ( !SettingInfo.IsFox && Ult.DvcsList.Rows.Count == 1 ) {
				Ma_dvcs = Ult.DvcsList.Rows[0]["Ma_dvcs"].ToString();
				txtMa_dvcs.IsReadOnly = true;
			} else
				Ma_dvcs = OptionInfo.Ma_dvcs;
		}

		private void btnOK_Click( object sender, System.Windows.RoutedEventArgs e )
		{
			// An unknown code shows a message and keeps the dialog open with nothing saved.
			if ( !Ult.IsDvcs( txtMa_dvcs.Text.Trim() ) ) {
				MessageBox.Show( string.Format( @"Mã đvcs {0} không tồn tại!", txtMa_dvcs.Text.Trim() ) );
				return;
			}
			OptionInfo.DeleteData = chkDel.IsChecked.GetValueOrDefault();
			OptionInfo.SysTable = txtSysTable.Text;
			OptionInfo.Doi_tuong_gt = Doi_tuong_gt;
			OptionInfo.Ma_dvcs = Ma_dvcs;
			OptionInfo.Save();
			DialogResult = true;
		}

		private void btnCancel_Click( object sender, System.Windows.RoutedEventArgs e )
		{
			DialogResult = false;
		}

		private void sysTable_MouseLeftButtonDown( object sender, MouseButtonEventArgs e )
		{
			var input = new InputBox();
			input.Text = txtSysTable.Text;
			if ( !input.ShowDialog().GetValueOrDefault() )
				return;
			txtSysTable.Text = input.Text;
		}

		private void txtDt_gt_GotFocus( object sender, System.Windows.RoutedEventArgs e )
		{
			var val = txtDt_gt.Text.Trim();
			if ( val == "" )
				return;
			txtDt_gt.Text = val.Substring( 0, 1 );
		}

		private void txtDt_gt_LostFocus( object sender, System.Windows.RoutedEventArgs e )
		{
			// The tooltip holds a comma-separated list. With "A - x, B - y", typing "B" becomes "B
			// - y", and text that matches no entry is kept as typed.
			string[] ar = txtDt_gt.ToolTip.ToString().Split( ',' ).Select( x => x.Trim() ).ToArray();
			var val = txtDt_gt.Text.Trim();
			if ( val == "" )
				return;
			var res = ar.FirstOrDefault( x => x.StartsWith( val ) );
			if ( string.IsNullOrEmpty( res ) )
				res = val;
			txtDt_gt.Text = res;
		}

		public string Doi_tuong_gt
		{
			get {
				var val = txtDt_gt.Text.Trim();
				// Example: "B - y" returns "B", and blank text returns "".
				if ( val != "" )
					val = val.Substring( 0, 1 );
				return val;
			}
			set {
				// Null or blank input leaves the box unchanged.
				if ( string.IsNullOrEmpty( value ) ) return;
				string[] ar = txtDt_gt.ToolTip.ToString().Split( ',' ).Select( x => x.Trim() ).ToArray();
				var val = value.Trim();
				if ( val == "" ) return;
				var res = ar.FirstOrDefault( x => x.StartsWith( val ) );
				if ( string.IsNullOrEmpty( res ) ) res = val;
				txtDt_gt.Text = res;
			}
		}

		public string Ma_dvcs
		{
			get {
				return txtMa_dvcs.Text.Trim();
			}
			set {
				txtMa_dvcs.Text = value;
			}
		}

		private void txtMa_dvcs_LostFocus( object sender, System.Windows.RoutedEventArgs e )
		{
			// Codes are stored in upper case, so "abc" is kept as "ABC".
			txtMa_dvcs.Text = txtMa_dvcs.Text.ToUpper();
		}
	}
}
