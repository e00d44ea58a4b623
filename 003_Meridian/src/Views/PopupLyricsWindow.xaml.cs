namespace Meridian.Views
{
    /// <summary>
    /// Shows the lyrics its opener puts into LyricsTextBox.
    /// </summary>
    public partial class PopupLyricsWindow
    {
        public PopupLyricsWindow()
        {
            InitializeComponent();
        }
    }
}
