namespace QUARENEX
{
    public enum RecorderAction
    {
        CreateTransactionProfiles,
        CompressAndStoreRecording,
        CloseRecorder
    }

    /// <summary>
    /// This window contains the options that the user will have when stopping the recorder
    /// </summary>
    public partial class FinishRecording
    {
        public FinishRecording()
        {
            this.InitializeComponent();

            this.Action = RecorderAction.CloseRecorder;
        }

        private void btnCreateTransaction_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Action = RecorderAction.CreateTransactionProfiles;

            this.DialogResult = true;
        }

        private void btnCompressStore_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Action = RecorderAction.CompressAndStoreRecording;

            this.DialogResult = true;
        }

        private void btnClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Action = RecorderAction.CloseRecorder;

            this.DialogResult = false;
        }

        /// <summary>
        /// The option selected when stopping the recorder.
        /// </summary>
        public RecorderAction Action { get; private set; }
    }
}
