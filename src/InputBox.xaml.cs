/*
 * A WPF dialog with a text box and OK/Cancel buttons that set DialogResult; its Text property
 * converts between a comma-separated string and one item per line.
 */
using System.Windows;

namespace ConvR08
{
    /// <summary>
    /// Interaction logic for InputBox.xaml
    /// </summary>
    public partial class InputBox : Window
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public InputBox()
        { InitializeComponent(); }

        //*** Events
        //**************************************************************
        //** Loaded
        //**************************************************************
        private void InputBox_Loaded(object sender, RoutedEventArgs e)
        {
        }

        //**************************************************************
        //** OK.Click - Set the DialogResult to true
        //**************************************************************
        private void btnOK_Click(object sender, RoutedEventArgs e)
        { DialogResult = true; }

        //**************************************************************
        //** Cancel.Click - Set the DialogResult to false
        //**************************************************************
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        { DialogResult = false; }

        /// <summary>
        /// The getter joins lines with commas, so "a\r\nb" becomes "a,b"; the setter splits on
        /// commas, so "x,y" shows as "x" and "y" on two lines. Empty lines become empty items, and
        /// an item that contains a comma does not survive a round trip intact.
        /// </summary>
        public string Text
        {
            get
            {
                string txt = txtValue.Text;
                txt = txt.Replace("\r", "");
                string[] array = txt.Split('\n');
                txt = string.Join(",", array);
                return txt;
            }
            set
            {
                string txt = value;
                string[] array = txt.Split(',');
                txt = string.Join("\n", array);
                txtValue.Text = txt;
            }
        }
    }
}
