/*
 * Login dialog that collects the SQL Server login, the old data source and the new database,
 * checks they can be reached, and saves them. The old source is either an SQL database or a data
 * folder, chosen by version. Settings load in the constructor so Login_Loaded can fill the fields.
 * btnOK_Click validates and saves before setting DialogResult, and cboVer_SelectionChanged
 * switches which source field is visible.
 */
using System;



using System.Windows;
using System.Windows.Controls;

using System.Data.SqlClient;
using System.IO;

namespace ConvR08
{
    /// <summary>
    /// Login.xaml
    /// </summary>
    public partial class Login : Window
    {
        public Login()
        {
            InitializeComponent();

            // Loaded before the window's Loaded event, which copies these values into the fields.
            SettingInfo.Load();
        }

        private void Login_Loaded(object sender, RoutedEventArgs e)
        {

            txtSvrName.Text = SettingInfo.Server;
            txtUser.Text = SettingInfo.User;
            txtPass.Password = SettingInfo.Password;
            txtOldPath.Text = SettingInfo.PathOld;
            txtDbName.Text = SettingInfo.DbOld;
            txtDbName2.Text = SettingInfo.DbNew;

            txtSvrName.Focus();
            cboVer.ItemsSource = SettingInfo.Versions;
            // The combo index is the numeric value of the stored OldVersions, so the Versions list
            // must follow the enum order. Changing the index raises SelectionChanged, which sets
            // the field visibility.
            cboVer.SelectedIndex = (int)SettingInfo.ConvertType;


        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            var builder = new SqlConnectionStringBuilder();
            builder.DataSource = txtSvrName.Text.Trim();
            builder.UserID = txtUser.Text.Trim();
            builder.Password = txtPass.Password.Trim();
            string pathold = txtOldPath.Text.Trim();
            OldVersions ot = (OldVersions)cboVer.SelectedIndex;
            // Versions up to AlveBex read from an SQL database, checked by opening and closing a
            // connection. Later versions, and no selection (-1), need an existing folder instead.
            if (cboVer.SelectedIndex >= 0 && ot <= OldVersions.AlveBex)
            {
                try
                {
                    builder.InitialCatalog = txtDbName.Text.Trim();
                    var cn = new SqlConnection(builder.ConnectionString);
                    cn.Open();
                    cn.Close();
                }
                catch
                {
                    MessageBox.Show(string.Format("Bộ số liệu {0} không tồn tại!", txtDbName.Text.Trim()), "Convert");
                    return;
                }



            }
            else
            {
                if (pathold == "")
                {
                    MessageBox.Show(string.Format("Chưa chọn thư mục số liệu phiên bản {0}!", ot), "Convert");
                    return;
                }

                if (!Directory.Exists(pathold))
                {
                    MessageBox.Show(string.Format("Thư mục '{0}' số liệu phiên bản {1} không tồn tại!", pathold, ot), "Convert");
                    return;
                }

            }


            // The new database is always checked, using the same server and login as the old one.
            try
            {
                builder.InitialCatalog = txtDbName2.Text.Trim();
                var cn = new SqlConnection(builder.ConnectionString);
                cn.Open();
                cn.Close();
            }
            catch
            {
                MessageBox.Show(string.Format("Bộ số liệu {0} không tồn tại!", txtDbName2.Text.Trim()), "Convert");
                return;
            }

            SettingInfo.Server = txtSvrName.Text;
            SettingInfo.User = txtUser.Text;
            SettingInfo.Password = txtPass.Password;
            SettingInfo.PathOld = pathold;
            SettingInfo.DbOld = txtDbName.Text;
            SettingInfo.DbNew = txtDbName2.Text;
            // Both stored connection strings are blanked while the new values are saved.
            SettingInfo.ConnectStringDbOld = "";
            SettingInfo.ConnectStringDbNew = "";
            SettingInfo.ConvertType = (OldVersions)cboVer.SelectedIndex;

            SettingInfo.Save();

            // Setting DialogResult to true closes the dialog and tells the caller to proceed;
            // Cancel sets it to false.
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }



        /// <summary>
        /// Only a confirmed dialog with a selected server changes the button's Tag.
        /// </summary>
        private void btnSvr_Click(object sender, RoutedEventArgs e)
        {
            var pd = new ServerDialog();

            var dia = pd.ShowDialog();
            if (!(dia.HasValue && dia.Value))
                return;
            if (pd.lst.SelectedIndex < 0)
                return;

            (sender as System.Windows.Controls.Button).Tag = pd.lst.SelectedItem.ToString();
        }



        /// <summary>
        /// The dialog opens at the folder held in the button's Tag and writes the chosen folder
        /// back there, but only on OK.
        /// </summary>
        private void btnPath_Click(object sender, RoutedEventArgs e)
        {
            var fd = new System.Windows.Forms.FolderBrowserDialog();
            fd.SelectedPath = (sender as System.Windows.Controls.Button).Tag.ToString();

            if (fd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            (sender as System.Windows.Controls.Button).Tag = fd.SelectedPath;
        }

        private void cboVer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = cboVer.SelectedIndex;

            // Matches btnOK_Click: versions after AlveBex show the folder input, all others show
            // the old database name.
            if (index > (int)OldVersions.AlveBex)
            {
                txtOldPath.Visibility = System.Windows.Visibility.Visible;
                txtDbName.Visibility = System.Windows.Visibility.Hidden;

            }
            else
            {
                txtOldPath.Visibility = System.Windows.Visibility.Hidden;
                txtDbName.Visibility = System.Windows.Visibility.Visible;
            }
        }
    }
}
