using System.Windows;

namespace ProjectDataExchangeConverter
{
	/// <summary>
	/// Interaction logic for ConvertToPde.xaml
	/// </summary>
	public partial class ConvertToPde
	{
		public ConvertToPde()
		{
			InitializeComponent();
		}
	}
}
