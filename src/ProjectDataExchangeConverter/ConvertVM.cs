/*
 * Base for the conversion view models: a single lazily created ConvertCommand runs the subclass's
 * Convert and is enabled by its CanConvert.
 */
using System.Windows.Input;
using Lorvinor.EtsApps.AppFramework.UI;

namespace ProjectDataExchangeConverter
{
	public abstract class ConvertVM : ViewModelBase
	{
		private ICommand _convertCommand;

		public ICommand ConvertCommand => _convertCommand ?? (_convertCommand = new RelayCommand(Convert, CanConvert));

		protected abstract bool CanConvert();
		protected abstract void Convert();
	}
}
