/*
 * A button that adds an image source and an image size as dependency properties, so both can be
 * bound or styled from XAML. Its tooltip also stays visible while the button is disabled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lorvinor.EtsApps.AppFramework.UI
{
    /// <summary>
    /// Represents a toolbar button.
    /// </summary>
    public class ToolbarButton : Button
    {
        /// <summary>
        /// Registered without metadata, so the value stays null until it is set.
        /// </summary>
        public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register("ImageSource", typeof(ImageSource), typeof(ToolbarButton));

        /// <summary>
        /// Defaults to 24 by 24 unless it is set.
        /// </summary>
        public static readonly DependencyProperty ImageSizeProperty = DependencyProperty.Register("ImageSize",
            typeof(Size),
            typeof(ToolbarButton),
            new PropertyMetadata(new Size(24, 24)));

        public ToolbarButton()
        {
            SetValue(ToolTipService.ShowOnDisabledProperty, true);
        }

        /// <summary>
        /// Bindings and XAML call SetValue directly, bypassing this wrapper, so the wrapper must
        /// stay free of extra logic.
        /// </summary>
        public ImageSource ImageSource
        {
            get => (ImageSource)GetValue(ImageSourceProperty);

            set => SetValue(ImageSourceProperty, value);
        }

        public Size ImageSize
        {
            get => (Size)GetValue(ImageSizeProperty);

            set => SetValue(ImageSizeProperty, value);
        }
    }
}
