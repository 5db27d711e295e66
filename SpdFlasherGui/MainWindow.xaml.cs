using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SpdFlasherGui
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainViewModel();
            // The view model empties EditPassword when the popup opens; the box follows it.
            ProfileOverlay.IsVisibleChanged += (_, _) => EditPasswordBox.Clear();
        }

        private void EditPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm) vm.EditPassword = EditPasswordBox.Password;
        }
    }

    /// <summary>
    /// True when the two bound values are equal: marks the firmware item that is SelectedFirmwareName.
    /// </summary>
    public class EqualityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
            values.Length == 2 && Equals(values[0], values[1]);

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
