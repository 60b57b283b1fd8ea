namespace QUARENEX
{
    /// <summary>
    /// Asks the user for a comment on the recording
    /// </summary>
    public partial class AddCommentDialog
    {
        public AddCommentDialog()
        {
            this.InitializeComponent();
        }

        private void btnOk_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        /// <summary>
        /// The comment typed.
        /// </summary>
        public string Comment
        {
            get { return this.txtComment.Text; }
        }
    }
}
