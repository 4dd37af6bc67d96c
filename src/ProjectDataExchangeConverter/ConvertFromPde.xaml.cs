namespace ProjectDataExchangeConverter
{
    /// <summary>
    /// Interaction logic for ConvertFromPde.xaml
    /// </summary>
    public partial class ConvertFromPde
    {
        public ConvertFromPde()
        {
            // Loads the XAML-defined content of this control.
            this.InitializeComponent();
        }
    }
}
