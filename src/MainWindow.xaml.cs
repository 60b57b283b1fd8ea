namespace QUARENEX
{
    /// <summary>
    /// The main screen: starts a recording or opens the transaction creator
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow()
        {
            this.InitializeComponent();
        }

        private void btnStartRecording_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Hide();

            // When the recording started, the side bar has taken over and opens a new main window at its end.
            if (new RecordOptions { }.ShowDialog().GetValueOrDefault())
            {
                this.Close();
            }
            else
            {
                this.Show();
            }
        }

        private void btnTransactionCreator_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            new TransactionCreator { }.Show();
        }

        /// <summary>
        /// Opens the transaction creator with the events of the recording in the folder.
        /// </summary>
        public void CreateTransactionProfileFromFolder(string folder)
        {
            this.Show();

            TransactionCreator transactionCreator = new TransactionCreator { };
            transactionCreator.Show();
            transactionCreator.OpenRecording(folder);
        }
    }
}
