/*
 * Fills a list with the SQL Server instances found by a network browse when the window loads; OK
 * closes it with true, Cancel with false.
 */
using System.Data;
using System.Data.Sql;
using System.Windows;

namespace ConvR08
{
    /// <summary>
    /// ServerDialog.xaml: the SQL Server instances on the network
    /// </summary>
    public partial class ServerDialog : Window
    {
        public ServerDialog()
        {
            InitializeComponent();
        }

        private void ServerDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // GetDataSources runs synchronously inside Loaded, so the window waits until the
            // browse finishes.
            DataTable tbl = SqlDataSourceEnumerator.Instance.GetDataSources();
            foreach (DataRow r in tbl.Rows)
            {
                string name = r["ServerName"].ToString();
                string instance = r["InstanceName"].ToString();
                // A default instance has an empty InstanceName, and DBNull also becomes an empty
                // string through ToString, so only named instances get the server\instance form.
                if (instance != "")
                    name += "\\" + instance;
                lst.Items.Add(name);
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
